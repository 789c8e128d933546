/*
 * Turns hosted-network start results into DriverDB telemetry events queued through EventTracker.
 */
using Ixledor.Daemon;

/// <summary>
/// Reports hosted-network start attempts, with their counters, as telemetry events.
/// </summary>
internal static class DDBReportManager
{
    public static void AddSuccessfulStart(string apGuid, ixledorstats stats)
    {
        EventTracker.TrackEvent("DriverDB", "StartSucceeded", Describe(apGuid, stats));
    }

    public static void AddErrorStart(string apGuid, uint errorCode, ixledorstats stats)
    {
        EventTracker.TrackEvent("DriverDB", "StartFailed", string.Format("0x{0:X} {1}", errorCode, Describe(apGuid, stats)));
    }

    private static string Describe(string apGuid, ixledorstats stats)
    {
        // For example, GUID G with 2 and 7 attempts and 30 and 900 seconds gives "G attempts=2/7
        // uptime=30s/900s", the since-sleep/wake figure before the since-startup one.
        return string.Format("{0} attempts={1}/{2} uptime={3}s/{4}s", apGuid, stats.apStartAttemptsLastSleepWake, stats.apStartAttemptsSinceStartup,
            stats.secondsSinceLastSleepWake, stats.secondsSinceStartup);
    }
}
