using System;
using Ixledor.Daemon;
using NativeWifi;

internal sealed partial class HotspotManager
{
    private sealed partial class StartAttempt
    {
        /// <summary>
        /// Starts the hosted network with the SSID, key and client limit of Context.Settings; a
        /// failed start is retried once after restarting the WLAN service.
        /// </summary>
        public void Run()
        {
            Started = Start(Context.Settings);
            if (!Started)
            {
                Logger.Debug("Hosted network start failed: " + HostedNetworkControl.GetReasonText(Reason) + "; restarting the WLAN service and retrying");
                try
                {
                    RestartWlanService();
                }
                catch (Exception ex)
                {
                    Logger.Error("Could not restart the WLAN service", ex);
                }
                Started = Start(Context.Settings);
            }
            if (!Started)
            {
                LastError.SetErrorCode(3472887814u);
                LastError.SetErrorText(HostedNetworkControl.GetReasonText(Reason));
            }
        }

        private bool Start(HotspotSettings settings)
        {
            // New connection settings take effect when the network starts, so a running one is
            // stopped first.
            if (HostedNetworkControl.QueryHostedNetworkStatus().HostedNetworkState == Wlan.WlanHostedNetworkState.wlan_hosted_network_active)
            {
                HostedNetworkControl.ForceStopHostedNetwork(out Reason);
            }
            Reason = HostedNetworkControl.SetHostedNetworkConnectionProperties(settings.ssid, settings.maxClients);
            if (Reason == Wlan.WlanHostedNetworkReason.wlan_hosted_network_reason_success)
            {
                Reason = HostedNetworkControl.SetHostedNetworkSecondaryKey(settings.password);
            }
            if (Reason != Wlan.WlanHostedNetworkReason.wlan_hosted_network_reason_success)
            {
                return false;
            }
            return HostedNetworkControl.ForceStartHostedNetwork(out Reason) == 0;
        }
    }
}
