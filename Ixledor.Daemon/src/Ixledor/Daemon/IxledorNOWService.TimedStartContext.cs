/*
 * Waits for the adapter named by the settings' currentAPGuid to appear, checking once a second for
 * up to 30 tries, and sets Succeeded when it does. ETHER mode looks in the NAT interface list;
 * other modes look among the WLAN client's interfaces.
 */
using System;
using System.Threading;
using Ixledor.Library;
using NativeWifi;

namespace Ixledor.Daemon
{
    public partial class IxledorNOWService
    {
        private sealed partial class TimedStartContext
        {
            /// <summary>
            /// Waits (at most 30 s) until the hotspot adapter of the settings is present: the WLAN
            /// interface for AP and ADHOC, the network adapter for ETHER.
            /// </summary>
            public void Execute()
            {
                // Each failed check is followed by a one-second sleep, so an absent adapter costs
                // about 30 s.
                for (int i = 0; i < 30; i++)
                {
                    if (AdapterPresent(Context.Settings))
                    {
                        Succeeded = true;
                        return;
                    }
                    Thread.Sleep(1000);
                }
                // When the adapter never appears, Succeeded is left as it was and only this debug
                // line records it.
                log.Debug("The hotspot adapter " + Context.Settings.currentAPGuid + " is not present");
            }

            private static bool AdapterPresent(HotspotSettings settings)
            {
                if (settings.currentAPMode.mode == SharingType.ETHER)
                {
                    return Ixledor.NAT.Interfaces.GetInterfaceList().Exists(i => Comparators.CompareGuidStrings(i.Guid, settings.currentAPGuid));
                }
                WlanClient client = new WlanClient();
                try
                {
                    return Array.Exists(client.Interfaces, i => Comparators.CompareGuidStrings(i.InterfaceGuid.ToString(), settings.currentAPGuid));
                }
                finally
                {
                    // Disposing in finally releases the WLAN client even when reading Interfaces
                    // throws.
                    client.Dispose();
                }
            }
        }
    }
}
