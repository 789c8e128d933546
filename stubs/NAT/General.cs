// Stand-in for the NAT driver library (Ixledor.NAT): opening and closing the driver, see README.
using log4net;

namespace Ixledor.NAT
{
    public static class General
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(General));

        public static void NatInit()
        {
            Log.Info("NAT driver opened");
        }

        /// <summary>
        /// Closing the driver ends client NAT.
        /// </summary>
        public static void NatClose()
        {
            NatControl.DisableClientNat();
            Log.Info("NAT driver closed");
        }
    }
}
