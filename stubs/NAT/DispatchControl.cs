// Stand-in for the NAT driver library's dispatch types (Ixledor.NAT.DispatchControl), see README.
namespace Ixledor.NAT
{
    public static class DispatchControl
    {
        public enum MetricBandwidthType
        {
            Default = 0
        }

        public enum SelectionMethod
        {
            Default = 0
        }

        public class UsageLimitStruct
        {
        }

        public class InterfaceBwRetData
        {
        }

        /// <summary>
        /// The stand-in driver dispatches no client traffic.
        /// </summary>
        public static bool IsDispatchingClient()
        {
            return false;
        }
    }
}

namespace Ixledor.NAT.Dispatch.Stats
{
    public class InterfaceData
    {
    }

    public class dispatchApplicationExtended
    {
    }
}
