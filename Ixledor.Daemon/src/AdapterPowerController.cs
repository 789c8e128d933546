/*
 * Turns the WMI PowerManagementSupported flag of network adapters on or off. A caller passes one
 * interface GUID. SetAdapterPowerSaving wraps it in a list, and SetPowerSaving walks the adapter
 * class subkeys in the registry and matches each subkey's NetCfgInstanceId against the GUIDs. For
 * each match it writes the flag to the Win32_NetworkAdapterConfiguration instances whose SettingID
 * starts with that id. Errors are logged or swallowed, never thrown to the caller. Separately,
 * DeleteCacheFiles removes two flag files from the product's cache folder.
 */
using System;
using System.IO;
using System.Management;
using log4net;
using Ixledor.Daemon;
using Ixledor.Library;

internal sealed class AdapterPowerController
{
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
    static extern uint GetWindowsDirectory(System.Text.StringBuilder lpBuffer, uint uSize);

    protected static readonly ILog Log = LogManager.GetLogger(typeof(AdapterPowerController));

    /// <summary>
    /// Path of a flag file in the product's cache folder; DeleteCacheFiles removes it along with
    /// safemode_file2.
    /// </summary>
    private static string safemode_file = Directories.Cache(Ixledor.BuildVersion.ProductTag) + @"NET-Safe-Mode.bin";

    private static string safemode_file2 = Directories.Cache(Ixledor.BuildVersion.ProductTag) + @"NET-Safe-Mode2.bin";

    public static AdapterPowerManagementState DefaultPowerState = AdapterPowerManagementState.ALWAYS_ON;

    /// <summary>
    /// Sets the adapter power management setting of the given interface.
    /// </summary>
    /// <param name="interfaceGuid"></param>
    internal static void EnableAdapterPowerSaving(string interfaceGuid)
    {
        // Always requests the state true; the outcome of the update is only logged, never
        // returned.
        SetAdapterPowerSaving(interfaceGuid, true);
    }

    internal static void SetAdapterPowerSaving(string interfaceGuid, bool stateValue)
    {
        try
        {
            Log.Debug("updating registry - power saving state");

            // The single GUID goes into a list because SetPowerSaving takes a list; any exception
            // that escapes it is logged here instead of reaching the caller.
            var iface_guids = new System.Collections.Generic.List<string>();
            iface_guids.Add(interfaceGuid);
            SetPowerSaving(stateValue, iface_guids);
        }
        catch (Exception ex)
        {
            Log.Error("unable to update NDIS registry settings for power management - ", ex);
        }
    }

    internal static void ClearPowerState()
    {
    }

    internal static void InitializeState()
    {
    }

    /// <summary>
    /// Deletes the flag files if they exist.
    /// </summary>
    internal static void DeleteCacheFiles()
    {
        // Each deletion has its own try, so a failure on safemode_file2 still lets safemode_file
        // be tried; failures are ignored without logging.
        try
        {
            if (File.Exists(safemode_file2))
                File.Delete(safemode_file2);
        }
        catch (Exception) { }
        try
        {
            if (File.Exists(safemode_file))
                File.Delete(safemode_file);
        }
        catch (Exception) { }
    }

    private static void SetPowerSaving(bool powerManagementSupported, System.Collections.Generic.List<string> iface_guids)
    {
        try
        {
            // An empty list skips the registry entirely.
            if (iface_guids.Count > 0)
            {
                Microsoft.Win32.RegistryKey instances = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}");
                // The registry subkeys under the network adapter class are walked to find the one
                // whose NetCfgInstanceId matches a requested GUID. That GUID is then used to find
                // the WMI objects.
                foreach (string subkey_name in instances.GetSubKeyNames())
                {
                    try
                    {
                        Microsoft.Win32.RegistryKey instance = instances.OpenSubKey(subkey_name);
                        // GetValue returns null for a missing value and the cast keeps it null, so
                        // subkeys lacking either value are skipped by the test below.
                        string instanceId = (string)instance.GetValue("NetCfgInstanceId");
                        string driverDesc = (string)instance.GetValue("DriverDesc");

                        if (!string.IsNullOrEmpty(instanceId) && !string.IsNullOrEmpty(driverDesc))
                        {
                            foreach (string iface_guid in iface_guids)
                            {
                                if (Ixledor.Library.Comparators.CompareGuidStrings(iface_guid, instanceId))
                                {
                                    // Each matched GUID triggers a fresh enumeration of all
                                    // adapter configurations in root\CIMV2; the SettingID test
                                    // below picks out the matching ones.
                                    ManagementClass objMC = new ManagementClass("Win32_NetworkAdapterConfiguration");
                                    objMC.Scope.Path = new ManagementPath("root\\CIMV2");
                                    ManagementObjectCollection moc = objMC.GetInstances();
                                    foreach (ManagementObject o in moc)
                                    {
                                        try
                                        {
                                            // Matching is a case-insensitive prefix test of
                                            // SettingID, the adapter GUID, against the instance id.
                                            if (((string)o["SettingID"]).ToLower().StartsWith(instanceId.ToLower()))
                                            {
                                                Log.Debug("instance found: " + o["PowerManagementSupported"]);
                                                // The flag is written only when it differs, so
                                                // repeating a call with the same state makes no WMI
                                                // write; a null property makes the cast throw, which
                                                // the catch below logs.
                                                if (((bool)o["PowerManagementSupported"]) != powerManagementSupported)
                                                {
                                                    Log.Debug("instance needs updating to " + powerManagementSupported);
                                                    // SetPropertyValue changes only the local copy; Put
                                                    // commits it to WMI, and the next log line reads the
                                                    // value back from that copy.
                                                    o.SetPropertyValue("PowerManagementSupported", powerManagementSupported);
                                                    o.Put();
                                                    Log.Debug("instance updated to power management supported of " + o["PowerManagementSupported"]);
                                                }
                                            }
                                        }
                                        catch (Exception abort_update)
                                        {
                                            Log.Error("trying to update a network adapter - ", abort_update);
                                        }
                                    }
                                    // Disposed after each match, so every matched GUID gets its
                                    // own query.
                                    moc.Dispose();
                                    objMC.Dispose();
                                }
                            }
                        }
                        instance.Close();
                    }
                    catch (Exception) { }
                }
                instances.Close();
            }
        }
        catch (Exception ex)
        {
            // Reached when the class key cannot be opened (OpenSubKey returns null, so
            // GetSubKeyNames throws) or on failures outside the per-subkey handler.
            Log.Error("unable to update NDIS registry settings for power management - ", ex);
        }
    }
}
