using System.Runtime.Serialization;

namespace Ixledor.Daemon
{
    /// <summary>
    /// The service state the UI reads: the hotspot settings and the adapters on offer.
    /// </summary>
    [DataContract]
    public class IxledorState
    {
        [DataMember]
        public HotspotSettings data;
        [DataMember]
        public InterfaceData[] interfaceList = new InterfaceData[0];
    }
}
