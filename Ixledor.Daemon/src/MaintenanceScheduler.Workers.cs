using Ixledor.Daemon;

internal sealed partial class MaintenanceScheduler
{
    private sealed partial class DhcpCheckState
    {
        /// <summary>
        /// Bridged (ETHER) sharing cannot run on an adapter that is on a DHCP network: stop it.
        /// </summary>
        public void Run()
        {
            HotspotSettings settings = IxledorNOWService.GetSettings();
            bool onDhcp = IxledorNOWService.GetSharingStatus() == SharingStatus.Enabled && settings.currentAPMode.mode == SharingType.ETHER &&
                Ixledor.Library.Network.Adapter.Information.IsInterfaceOnDhcpNetwork(settings.currentAPGuid);
            Logger.Debug("Checking for a bridged adapter on a DHCP network: " + onDhcp);
            if (onDhcp)
            {
                IxledorNOWService.Stop();
            }
        }
    }

    private sealed partial class DailyTaskState
    {
        /// <summary>
        /// An adapter that went down and up again may have left no network event: handle one now.
        /// </summary>
        public void Run()
        {
            Logger.Debug("Checking for adapter bouncing");
            IxledorNOWService.networkEventCallback();
        }
    }
}
