// Stand-in for the NAT driver library (Ixledor.NAT): its UPnP server and port forwarding switches, see README.
using log4net;

namespace Ixledor.NAT
{
    public static class UPnPControl
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(UPnPControl));
        private static bool server;
        private static bool forwarding;

        public static bool GetUPnPServer()
        {
            return server;
        }

        public static void SetUPnPServer(bool value)
        {
            server = value;
            Log.Info("UPnP server " + (value ? "on" : "off"));
        }

        public static bool GetUPnPForwarding()
        {
            return forwarding;
        }

        public static void SetUPnPForwarding(bool value)
        {
            forwarding = value;
            Log.Info("UPnP forwarding " + (value ? "on" : "off"));
        }
    }
}
