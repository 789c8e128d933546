/*
 * Reads and sets the software radio state of one wireless adapter, found by comparing each WLAN
 * interface's GUID with the given string. Each call opens its own WlanClient and disposes it in
 * finally. SetRadioState checks its result by calling GetInterfaceState after its own client is
 * gone.
 */
using NativeWifi;
using System;
using static Ixledor.NAT.Interfaces;
using log4net;

/// <summary>
/// Controls the NIC control API in Windows for enabling / disabling the 802.11 adapter
/// </summary>
sealed class WifiInterfaceControl
{
    protected static readonly ILog Log = log4net.LogManager.GetLogger(typeof(WifiInterfaceControl));

    internal static InterfaceState GetInterfaceState(string guid)
    {
        WlanClient client = null;
        try
        {
            client = new WlanClient();

            foreach (WlanClient.WlanInterface wlanInterface in client.Interfaces)
            {
                if (Ixledor.Library.Comparators.CompareGuidStrings(wlanInterface.InterfaceGuid.ToString(), guid))
                {
                    bool SoftwareOn = wlanInterface.RadioSoftwareState;
                    bool HardwareOn = wlanInterface.RadioHardwareState;

                    if (HardwareOn == false)
                    {
                        //There's nothing you can do if the adapter is hardware disabled
                        return InterfaceState.HardwareRadioOff;
                    }

                    if (SoftwareOn == false)
                    {
                        //but this technically can be changed
                        return InterfaceState.SoftwareRadioOff;
                    }

                    // Disconnected here only means both radios are on; the connection state itself
                    // is not read.
                    return InterfaceState.Disconnected;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error("Wlan API Exception", ex);
            return InterfaceState.NotPresent;
        }
        finally
        {
            try
            {
                // If the WlanClient constructor threw, client is still null and this call throws.
                // The inner catch absorbs that, so the original result or NotPresent is still
                // returned.
                client.Dispose();
                client = null;
            }
            catch (Exception)
            {
                client = null;
            }
        }
        return InterfaceState.NotPresent;
    }

    internal static bool SetRadioState(string guid, bool state)
    {
        WlanClient client = null;
        try
        {
            client = new WlanClient();
            foreach (WlanClient.WlanInterface wlanInterface in client.Interfaces)
            {
                if (Ixledor.Library.Comparators.CompareGuidStrings(wlanInterface.InterfaceGuid.ToString(), guid))
                {
                    // Every interface whose GUID matches is set. Errors are logged, and the method
                    // still goes on to verify the result.
                    wlanInterface.RadioSoftwareState = state;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error("Wlan API Exception", ex);
        }
        finally
        {
            try
            {
                client.Dispose();
                client = null;
            }
            catch (Exception)
            {
                client = null;
            }
        }

        // Success is judged by the state read back. Turning the radio on succeeds only if both
        // radios now report on. Turning it off succeeds for any other state, including NotPresent
        // when the adapter can't be found.
        if (state)
        {
            return GetInterfaceState(guid) == InterfaceState.Disconnected;
        }
        else
        {
            return GetInterfaceState(guid) != InterfaceState.Disconnected;
        }

    }

}
