/*
 * Supplies the steps of the hosted-network start sequence as methods of four nested state and
 * context classes. StartWaitState sets up and force-starts the network so its virtual adapter
 * appears, then records the device id once it is valid. VerifyWaitState polls the status once a
 * second until the network is no longer unavailable. StartContext enables the network, waits for
 * it, force-stops it and reinitialises its settings, recording each failure in Result, while
 * ConfigureContext only logs the connected adapters. Every wait is bounded by DriverWaitTimeout
 * seconds.
 */
using System;
using System.Threading;
using Ixledor.Library;
using NativeWifi;

internal sealed partial class HostedNetworkControl
{
    private sealed partial class StartWaitState
    {
        /// <summary>
        /// No device id yet: the network is set up and started once so that its virtual adapter
        /// comes up.
        /// </summary>
        public void PrepareInterfaces()
        {
            Logger.Debug("Hosted network capable interfaces: " + String.Join(", ", InterfaceGuids));
            if (InterfaceGuids.Count > 0)
            {
                Wlan.WlanHostedNetworkReason reason;
                InitializeHostedNetworkSettings();
                // The reason of the force start is not checked here; CheckDeviceFound decides
                // later whether the adapter appeared.
                ForceStartHostedNetwork(out reason);
            }
        }

        public void CheckDeviceFound()
        {
            string id = GetHostedNetworkDeviceId();
            // A missing id or one equal to NULL_GUID counts as not found, and Found is then left
            // unchanged.
            if (!String.IsNullOrEmpty(id) && !Comparators.CompareGuidStrings(id, DriverFileStrings.NULL_GUID))
            {
                Context.HostedNetworkDeviceId = id;
                Found = true;
            }
        }
    }

    private sealed partial class VerifyWaitState
    {
        /// <summary>
        /// Waits (at most DriverWaitTimeout seconds) until the hosted network is no longer
        /// reported unavailable.
        /// </summary>
        public void VerifyDriverState()
        {
            // One status query per second, so DriverWaitTimeout counts seconds; if the state stays
            // unavailable, the loop ends with Completed unchanged.
            for (int i = 0; i < DriverWaitTimeout; i++)
            {
                Wlan.WlanHostedNetworkState state = QueryHostedNetworkStatus().HostedNetworkState;
                Logger.Debug("Hosted network state: " + state);
                if (state != Wlan.WlanHostedNetworkState.wlan_hosted_network_unavailable)
                {
                    Completed = true;
                    return;
                }
                Thread.Sleep(1000);
            }
        }
    }

    private sealed partial class StartContext
    {
        public void EnableHostedNetwork()
        {
            Wlan.WlanHostedNetworkReason reason = SetHostedNetworkEnabled(true);
            if (reason != Wlan.WlanHostedNetworkReason.wlan_hosted_network_reason_success)
            {
                Fail(3472887819u, HostedNetworkWifiStandardStrings.ERR_HOSTED_NETWORK_SET_ENABLED + ": " + GetReasonText(reason));
            }
        }

        public void ConfirmHostedNetworkEnabled()
        {
            for (int i = 0; i < DriverWaitTimeout; i++)
            {
                if (IsHostedNetworkEnabled())
                {
                    return;
                }
                Thread.Sleep(1000);
            }
            // Reached only after DriverWaitTimeout checks, about one a second, all reported
            // disabled; there is no reason text to append.
            Fail(3472887819u, HostedNetworkWifiStandardStrings.ERR_HOSTED_NETWORK_SET_ENABLED);
        }

        public void StopDriver()
        {
            Wlan.WlanHostedNetworkReason reason;
            int result = ForceStopHostedNetwork(out reason);
            if (result != 0)
            {
                // The message reads, for example, ERR_FORCE_STOP, then the nonzero result, then
                // ERR_REASON and the reason text.
                Fail(3472887814u, DriverFileStrings.ERR_FORCE_STOP + result + DriverFileStrings.ERR_REASON + GetReasonText(reason));
            }
        }

        public void StartDriver()
        {
            Wlan.WlanHostedNetworkReason reason = InitializeHostedNetworkSettings();
            if (reason != Wlan.WlanHostedNetworkReason.wlan_hosted_network_reason_success)
            {
                Fail(3472887814u, DriverFileStrings.INIT_HOSTED_NETWORK_SETTINGS + ": " + GetReasonText(reason));
            }
        }

        /// <summary>
        /// Each call overwrites Result's code and text, so when several steps fail in turn, the
        /// last failure is the one reported.
        /// </summary>
        private void Fail(uint code, string text)
        {
            Logger.Error(text);
            Result.errorCode = code;
            Result.errorText = text;
        }
    }

    private sealed partial class ConfigureContext
    {
        /// <summary>
        /// Logs the adapters that have a connection; no adapter is changed.
        /// </summary>
        public void ConfigureAdapters()
        {
            Logger.Debug("Network adapters with a connection: " + String.Join(", ", AdapterKeys));
        }
    }
}
