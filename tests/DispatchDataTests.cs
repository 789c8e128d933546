/*
 * Builds an InterfaceData, converts it with DispatchInterfaceData.FromBase and compares the two
 * field by field through reflection. It then serializes each of seven sample objects, deserializes
 * the XML and serializes the copy again; equal strings show that no value was lost between writing
 * and reading back. Xml uses the runtime type of its argument, so each sample is serialized as its
 * own class.
 */
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using Ixledor.Dispatch;
using Xunit;
using static Ixledor.NAT.DispatchControl;
using static Ixledor.NAT.Interfaces;

namespace Ixledor.Tests
{
    public class DispatchDataTests
    {
        /// <summary>
        /// The Dispatch data types are the wire contract: every value set survives an XmlSerializer
        /// round trip, and FromBase copies each base field.
        /// </summary>
        [Fact]
        public void DataTypesKeepTheirValues()
        {
            InterfaceData source = new InterfaceData
            {
                Name = "eth1", Guid = "{5d668d6e-eb88-4358-b42f-037808e82815}", Index = 3, Mac = "00:11:22:33:44:55",
                GwMac = "66:77:88:99:aa:bb", Ip = "10.0.0.2", IpMask = "255.255.255.0", Type = InterfaceType.Wifi,
                Speed = 54000000, hasInternet = true, State = InterfaceState.Disconnected,
                ExtraData = new InterfaceExtraData { rii = new RestrictionInterfaceInformation { Restricted = true }, wii = new WirelessInterfaceInformation { NetworkName = "net", Channel = 6 } }
            };
            DispatchInterfaceData adapter = DispatchInterfaceData.FromBase(source);
            // Only the public fields declared through InterfaceData are compared; fields that only
            // DispatchInterfaceData has are not.
            foreach (FieldInfo field in typeof(InterfaceData).GetFields())
            {
                Assert.Equal(field.GetValue(source), field.GetValue(adapter));
            }
            // ExtraData must be the same instance after FromBase, not a copy of it.
            Assert.Same(source.ExtraData, adapter.ExtraData);
            // Set after the field comparison so that the round trip below also carries this field
            // with a non-default value.
            adapter.DispatchActive = true;

            object[] samples =
            {
                adapter,
                new TimestampedInterfaceData { timeStamp = 42, adapters = new[] { adapter } },
                new DispatchInfo
                {
                    IsDispatchingLocal = true, LocalSecondsSinceStart = 5, ShouldDispatchLocal = true, IsTrackingEnabled = true,
                    IsDispatchingClient = true, ClientSecondsSinceStart = 6, ShouldDispatchClient = true, ShouldDispatchAuto = true,
                    LicenseState = "trial", Allowed = new[] { 1, 2 }, usageLimits = new[] { new UsageLimitStruct() },
                    userDefinedBandwidth = new[] { new InterfaceBwRetData() }, DnsOverrideRecommended = true, AutoOffLimit = 7
                },
                new DispatchAppInfo { appData = new[] { new Ixledor.NAT.Dispatch.Stats.dispatchApplicationExtended() }, interfaceData = new[] { new Ixledor.NAT.Dispatch.Stats.InterfaceData() } },
                new LicenseInformation { email = "user@example.org", key = "KEY", error = "none" },
                new LicenseReturn { good = true, message = "ok", actionExtra = "extra" },
                new MetricSettings
                {
                    metricLatencyEnabled = true, metricReliabilityEnabled = true, DnsOverrideEnabled = true, DnsOverrideAddress = "10.0.0.1",
                    DnsOverrideSelectionMethod = "fixed", SecureConnectionGrouping = true, ShouldDispatchAuto = true
                }
            };
            foreach (object sample in samples)
            {
                string xml = Xml(sample);
                object copy = new XmlSerializer(sample.GetType()).Deserialize(new StringReader(xml));
                // Each member that is written but not read back, or read back differently, changes
                // the second XML string.
                Assert.Equal(xml, Xml(copy));
            }
        }

        private static string Xml(object value)
        {
            StringWriter writer = new StringWriter();
            new XmlSerializer(value.GetType()).Serialize(writer, value);
            return writer.ToString();
        }
    }
}
