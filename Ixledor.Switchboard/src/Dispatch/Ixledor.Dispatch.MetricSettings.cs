/*
 * Plain data holder for metric choices: whether latency and reliability are measured, the
 * bandwidth type and selection method, DNS override on or off with its address and selection
 * method as strings, secure connection grouping, and automatic dispatch.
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
    public class MetricSettings
    {
        public bool metricLatencyEnabled;
        public bool metricReliabilityEnabled;
        public Ixledor.NAT.DispatchControl.MetricBandwidthType metricBandwidthType;
        public Ixledor.NAT.DispatchControl.SelectionMethod metricSelectionMethod;
        public bool DnsOverrideEnabled;
        public string DnsOverrideAddress;
        public string DnsOverrideSelectionMethod;
        public bool SecureConnectionGrouping;
        public bool ShouldDispatchAuto;
    }
}
