// Stand-in for the NAT driver library (Ixledor.NAT): its DHCP server, see README.
using log4net;

namespace Ixledor.NAT
{
    public static class DhcpControl
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DhcpControl));
        private static int serverOffset;

        public static void SetServerOffset(int offset)
        {
            serverOffset = offset;
            Log.Info("DHCP server offset " + offset);
        }
    }
}
