// Stand-in for the NAT driver library (Ixledor.NAT): the gateway and client interfaces of the NAT, see README.
using System.Collections.Generic;
using System.Runtime.Serialization;
using log4net;

namespace Ixledor.NAT
{
    public static class NatControl
    {
        /// <summary>
        /// How client traffic reaches the gateway: translated (Nat) or routed through the route table.
        /// </summary>
        [DataContract]
        public enum RoutingMode
        {
            [EnumMember] Nat = 0,
            [EnumMember] RouteTable = 1
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(NatControl));
        private static readonly object Sync = new object();
        private static readonly List<string> clientInterfaces = new List<string>();
        private static string gatewayInterface;
        private static bool natting;
        private static RoutingMode routingMode = RoutingMode.Nat;

        public static void SetGatewayInterface(string guid)
        {
            gatewayInterface = guid;
            Log.Info("Gateway interface " + guid);
        }

        public static void ClearClientInterface()
        {
            lock (Sync)
            {
                clientInterfaces.Clear();
            }
            Log.Info("Client interfaces cleared");
        }

        public static void AddClientInterface(string guid)
        {
            lock (Sync)
            {
                clientInterfaces.Add(guid);
            }
            Log.Info("Client interface " + guid + " added");
        }

        public static void EnableClientNat()
        {
            lock (Sync)
            {
                natting = true;
                Log.Info("Client NAT enabled from " + string.Join(", ", clientInterfaces) + " to " + gatewayInterface);
            }
        }

        public static void DisableClientNat()
        {
            lock (Sync)
            {
                natting = false;
            }
            Log.Info("Client NAT disabled");
        }

        public static bool IsNatting()
        {
            lock (Sync)
            {
                return natting;
            }
        }

        public static RoutingMode GetRoutingMode()
        {
            return routingMode;
        }

        public static void SetRoutingMode(RoutingMode mode)
        {
            routingMode = mode;
            Log.Info("Routing mode " + mode);
        }
    }
}
