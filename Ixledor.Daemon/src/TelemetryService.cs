using System;
using System.Threading;
using Ixledor.Analytics;
using log4net;

/// <summary>
/// The telemetry service: sends the queued telemetry events to the analytics reporter until it is
/// stopped.
/// </summary>
internal sealed class TelemetryService
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(TelemetryService));

    private readonly CancellationTokenSource stop = new CancellationTokenSource();

    public void Run()
    {
        Log.Info("telemetry worker started");
        Reporter reporter = Reporter.GetDefaultReporter();
        try
        {
            foreach (EventTracker.TrackedEvent e in EventTracker.Queue.GetConsumingEnumerable(stop.Token))
            {
                reporter.TrackEvent(e.Category, e.Action, e.Label, e.Value);
            }
        }
        catch (OperationCanceledException)
        {
        }
        Log.Info("telemetry worker stopped");
    }

    public void Stop()
    {
        stop.Cancel();
    }
}
