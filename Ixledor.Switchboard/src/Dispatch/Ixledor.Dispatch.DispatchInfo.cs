/*
 * Plain data holder describing dispatch status: flags and running times for local and client
 * dispatching, the automatic dispatch and tracking flags, a license state string, allowed values,
 * usage limits, user-defined bandwidth, a DNS override recommendation and an auto-off limit. It
 * has no behavior.
 */
using System.Reflection;
using System.Xml.Serialization;
using Ixledor.NAT;
using Ixledor.Plugin;
using Ixledor.Plugin.Comms;
using Ixledor.Plugin.PluginUtils;

namespace Ixledor.Dispatch
{
    [Obfuscation(Feature = "xml serializable", Exclude = false)]
    public class DispatchInfo
    {
        public bool IsDispatchingLocal;
        public long LocalSecondsSinceStart;
        public bool ShouldDispatchLocal;
        public bool IsTrackingEnabled;
        public bool IsDispatchingClient;
        public long ClientSecondsSinceStart;
        public bool ShouldDispatchClient;
        public bool ShouldDispatchAuto;

        public string LicenseState;

        public int[] Allowed;

        public Ixledor.NAT.DispatchControl.UsageLimitStruct[] usageLimits;
        public Ixledor.NAT.DispatchControl.InterfaceBwRetData[] userDefinedBandwidth;

        public bool DnsOverrideRecommended;

        public uint AutoOffLimit;
    }
}
