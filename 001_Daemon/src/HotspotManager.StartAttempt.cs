internal sealed partial class HotspotManager
{
    private sealed partial class StartAttempt
    {
        /// <summary>
        /// Starts the hosted network from Context.Settings (placeholder; being written).
        /// </summary>
        public void mn()
        {
        }
    }
}
