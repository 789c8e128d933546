// Stand-in for the analytics service client (Ixledor.Analytics), see README.
using log4net;

namespace Ixledor.Analytics
{
    /// <summary>
    /// Writes each event to the log instead of sending it.
    /// </summary>
    public class Reporter
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Reporter));
        private static readonly Reporter defaultReporter = new Reporter();

        public static Reporter GetDefaultReporter()
        {
            return defaultReporter;
        }

        public void TrackEvent(string category, string action, string label, long value)
        {
            Log.Info("analytics event: " + category + " / " + action + " / " + label + " / " + value);
        }
    }
}
