using System;
using System.Threading;

namespace Ixledor.Library.Threading
{
    /// <summary>
    /// Holds the monitor of the target from construction until Dispose, like lock (target).
    /// </summary>
    public sealed class SmartLock : IDisposable
    {
        private object target;

        public SmartLock(string name, object target)
        {
            Monitor.Enter(target);
            this.target = target;
        }

        public void Dispose()
        {
            if (target != null)
            {
                Monitor.Exit(target);
                target = null;
            }
        }
    }
}
