/*
 * Holds telemetry events in a process-wide queue for a consumer to take; TrackEvent is
 * TrackTimedEvent with value 0.
 */
using System.Collections.Concurrent;

/// <summary>
/// Queues telemetry events; TelemetryService sends them to the analytics reporter.
/// </summary>
internal static class EventTracker
{
    internal sealed class TrackedEvent
    {
        public string Category;
        public string Action;
        public string Label;
        public long Value;
    }

    /// <summary>
    /// Unbounded, so Add never waits; events stay here until a consumer takes them.
    /// </summary>
    internal static readonly BlockingCollection<TrackedEvent> Queue = new BlockingCollection<TrackedEvent>();

    public static void TrackEvent(string category, string action, string label)
    {
        TrackTimedEvent(category, action, label, 0);
    }

    public static void TrackTimedEvent(string category, string action, string label, int value)
    {
        Queue.Add(new TrackedEvent { Category = category, Action = action, Label = label, Value = value });
    }
}
