/*
 * Extends the base interface record with a dispatch flag and a configuration state, and pairs an
 * array of these records with an integer timestamp. FromBase builds the extended form from an
 * existing base record.
 */
using System;
using System.Reflection;
using System.Xml.Serialization;
using Ixledor.NAT;
using static Ixledor.NAT.DispatchControl;
using static Ixledor.NAT.Interfaces;
using Ixledor.Plugin;
using Ixledor.Plugin.Comms;

namespace Ixledor.Dispatch
{
    [Obfuscation(Feature = "xml serializable", Exclude = false)]
    public class DispatchInterfaceData : InterfaceData
    {
        public bool DispatchActive {get; set;}
        public DispatchConfigState DispatchConfigState { get; set; }

        /// <summary>
        /// New records start inactive, with DispatchConfigStateDefault as the configuration state.
        /// </summary>
        public DispatchInterfaceData()
        {
            DispatchActive = false;
            DispatchConfigState = DispatchConfigState.DispatchConfigStateDefault;
        }

        /// <summary>
        /// Assigns each listed base member to a fresh instance, while DispatchActive and
        /// DispatchConfigState keep the constructor's defaults. A null source throws at the first
        /// member read.
        /// </summary>
        public static DispatchInterfaceData FromBase (InterfaceData source)
        {
            DispatchInterfaceData copy = new DispatchInterfaceData();

            copy.Name = source.Name;
            copy.Guid = source.Guid;
            copy.Index = source.Index;
            copy.Mac = source.Mac;
            copy.GwMac = source.GwMac;
            copy.Ip = source.Ip;
            copy.IpMask = source.IpMask;
            copy.Type = source.Type;
            copy.Speed = source.Speed;
            copy.hasInternet = source.hasInternet;
            copy.State = source.State;
            copy.ExtraData = source.ExtraData;

            return copy;
        }
    }

    [Obfuscation(Feature = "xml serializable", Exclude = false)]
    public class TimestampedInterfaceData
    {
    	public int timeStamp;
    	public DispatchInterfaceData[] adapters;
    }
}
