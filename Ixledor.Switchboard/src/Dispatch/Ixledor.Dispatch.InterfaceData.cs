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
    /// <summary>
    /// Base interface data extended with whether dispatch is active on it and how it is configured.
    /// </summary>
    [Obfuscation(Feature = "xml serializable", Exclude = false)]
    public class DispatchInterfaceData : InterfaceData
    {
        public bool DispatchActive {get; set;}
        public DispatchConfigState DispatchConfigState { get; set; }

        public DispatchInterfaceData()
        {
            DispatchActive = false;
            DispatchConfigState = DispatchConfigState.DispatchConfigStateDefault;
        }

        /// <summary>
        /// Copies each base field by hand into a new derived instance. A field added to
        /// InterfaceData must be added here too, or it is silently dropped.
        /// </summary>
        public static DispatchInterfaceData FromBase (InterfaceData id)
        {
            DispatchInterfaceData dispatchId = new DispatchInterfaceData();

            dispatchId.Name = id.Name;
            dispatchId.Guid = id.Guid;
            dispatchId.Index = id.Index;
            dispatchId.Mac = id.Mac;
            dispatchId.GwMac = id.GwMac;
            dispatchId.Ip = id.Ip;
            dispatchId.IpMask = id.IpMask;
            dispatchId.Type = id.Type;
            dispatchId.Speed = id.Speed;
            dispatchId.hasInternet = id.hasInternet;
            dispatchId.State = id.State;
            // ExtraData is copied by reference, so the new instance shares that object with the
            // source.
            dispatchId.ExtraData = id.ExtraData;

            return dispatchId;
        }
    }

    [Obfuscation(Feature = "xml serializable", Exclude = false)]
    public class TimestampedInterfaceData
    {
    	/// <summary>
    	/// Kept with the adapters array so a reader can tell which moment this adapter list
    	/// describes.
    	/// </summary>
    	public int timeStamp;
    	public DispatchInterfaceData[] adapters;
    }
}
