using System;
using System.Threading;
using Ixledor.Analytics;
using log4net;

/// <summary>
/// The telemetry worker: sends the queued telemetry events to the analytics reporter until it is
/// stopped.
/// </summary>
internal sealed class i
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(i));

    private readonly CancellationTokenSource stop = new CancellationTokenSource();

    public void yo()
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

    public void yp()
    {
        stop.Cancel();
    }
}
