using System;
using System.Threading;
using log4net;

namespace Ixledor.Library.Threading
{
    public static class TimedWorker
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TimedWorker));

        public delegate void timedThread();

        /// <summary>
        /// Runs work on a background thread; false when it has not finished within the timeout,
        /// in which case the thread is left to finish on its own.
        /// </summary>
        public static bool Run(int timeoutMilliseconds, timedThread work)
        {
            Thread thread = new Thread(() =>
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    Log.Error("Timed work failed", ex);
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return thread.Join(timeoutMilliseconds);
        }
    }
}
