namespace Ixledor.Daemon
{
    public partial class IxledorNOWService
    {
        /// <summary>
        /// Creating this file in the Control folder stops the service.
        /// </summary>
        public const string COMMAND_KILLME = "killme";

        /// <summary>
        /// Creating this file in the Control folder suspends the service; deleting it resumes.
        /// </summary>
        public const string COMMAND_SUSPENDME = "suspendme";

        /// <summary>
        /// The neighbour states of MIB_IPNET_ROW2 that the client scan reads.
        /// </summary>
        private enum NlNeighborState
        {
            Unreachable = 0,
            Incomplete = 1,
            Probe = 2,
            Delay = 3,
            Stale = 4,
            Reachable = 5,
            Permanent = 6
        }
    }
}
