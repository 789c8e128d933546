/*
 * Extends the NAT layer's interface record with plugin references, per-direction plugin settings,
 * a no-internet warning flag and supported sharing modes. FromBase lifts a base record into this
 * type.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Ixledor.NAT;
using Ixledor.Plugin;
using Ixledor.Plugin.Settings;

namespace Ixledor.Daemon
{
    [DataContract]
    public class InterfaceData:Ixledor.NAT.Interfaces.InterfaceData
    {
        /// <summary>
        /// The two plugin references have no DataMember, so DataContract serialization leaves them
        /// out, and they come back null after a round trip.
        /// </summary>
        public IDialerPlugin dialerPlugin;
        public IShareablePlugin shareablePlugin;

        [DataMember]
        public List<PluginSettingCollection> upstreamSettings = new List<PluginSettingCollection>();
        [DataMember]
        public List<PluginSettingCollection> downstreamSettings = new List<PluginSettingCollection>();
        public InterfaceData()
        {

        }
        [DataMember]
        public bool WarnNoInternet { get; set; }
        [DataMember]
        public SharingMode[] SupportedModes { get; set; }

        /// <summary>
        /// Assigns the eleven listed members from id. The plugins and SupportedModes stay null,
        /// WarnNoInternet stays false, and both settings lists start empty. A null id throws
        /// NullReferenceException at the first read.
        /// </summary>
        public static InterfaceData FromBase(Ixledor.NAT.Interfaces.InterfaceData id)
        {
            InterfaceData data = new InterfaceData();

            data.Name = id.Name;
            data.Guid = id.Guid;
            data.Index = id.Index;
            data.Mac = id.Mac;
            data.Ip = id.Ip;
            data.IpMask = id.IpMask;
            data.Type = id.Type;
            data.Speed = id.Speed;
            data.hasInternet = id.hasInternet;
            data.State = id.State;
            data.ExtraData = id.ExtraData;

            return data;
        }

    }
}
