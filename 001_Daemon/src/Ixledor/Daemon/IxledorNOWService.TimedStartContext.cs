namespace Ixledor.Daemon
{
    public partial class IxledorNOWService
    {
        private sealed partial class TimedStartContext
        {
            /// <summary>
            /// Prepares the hotspot adapter (placeholder; being written).
            /// </summary>
            public void Execute()
            {
            }
        }
    }
}
