namespace Ixledor.Daemon
{
    /// <summary>
    /// Counters reported with each hosted-network start attempt.
    /// </summary>
    public class ixledorstats
    {
        public uint apStartAttemptsLastSleepWake;
        public uint apStartAttemptsSinceStartup;
        public ulong secondsSinceLastSleepWake;
        public ulong secondsSinceStartup;
    }
}
