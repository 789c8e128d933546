using IpChooser = Ixledor.Daemon.IpChooser;
using System;
using System.IO;
using System.Management;
using log4net;
using Ixledor.Daemon;
using Ixledor.Branding;
using Ixledor.Library;
using Ixledor.Plugin;

internal sealed class PluginDispatcher
{
    protected static readonly ILog Log = LogManager.GetLogger(typeof(PluginDispatcher));

    /// <summary>
    /// Pass data from internal structure to the external plugin interface structure
    /// </summary>
    /// <param name="source"></param>
    /// <returns></returns>
    internal static PluggableAdapter copyData(InterfaceData source)
    {
        // iface may be null when no interface matches the internet GUID, and the field reads below
        // would then throw. Every caller reaches this inside a try block.
        PluggableAdapter result = new PluggableAdapter();
        result.Name = source.Name;
        result.GUID = source.Guid;
        result.Ip = source.Ip;
        result.Mac = source.Mac;
        result.Medium = (System.Net.NetworkInformation.NetworkInterfaceType)source.Type;
        result.hasInternet = source.hasInternet;
        result.Speed = (int)source.Speed;

        // The restriction info is optional. When it is absent, isRestricted keeps the value
        // PluggableAdapter is created with.
        if (source.ExtraData.rii != null)
        {
            result.isRestricted = source.ExtraData.rii.Restricted;
        }

        return result;
    }

    /// <summary>
    /// Call the plugin's prestartup method.
    /// </summary>
    public static bool RunPreStartup()
    {
        InterfaceData iface = GetCurrentInterface();
        IDialerPlugin dialer = GetCurrentPlugin();

        // No plugin counts as success, so startup goes ahead without a plugin.
        if (dialer == null) return true; // fail open for now; if there is no plugin that is fine.

        try
        {
            Log.Debug("calling PreStartup on plugin " + dialer.Name);
            bool res = dialer.PreStartup(copyData(iface));
            // When the plugin returns false, its own error text is appended after " - " if it gave
            // any. The code set here identifies which phase failed.
            if (res == false)
            {
                string err = dialer.GetLastError();
                if (err == null) err = string.Empty; else err = " - " + err;
                // Each phase uses its own error code, 3472924673 to 3472924676 from PreStartup to
                // PostShutdown, shared by the false-return and exception paths.
                LastError.SetErrorCode(3472924673u);
                LastError.SetErrorText("plugin " + dialer.Name + " failed during startup" + err);
            }
            return res;
        }
        catch (Exception ex)
        {
            Log.Error("plugin " + dialer.Name + " failed during startup", ex);
            LastError.SetErrorCode(3472924673u);
            LastError.SetErrorText("plugin " + dialer.Name + " threw an exception during startup: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Call the plugin's poststartup method.
    /// </summary>
    public static bool RunPostStartup()
    {
        InterfaceData iface = GetCurrentInterface();
        IDialerPlugin dialer = GetCurrentPlugin();

        if (dialer == null) return true; // fail open for now; if there is no plugin that is fine.

        try
        {
            Log.Debug("calling PostStartup on plugin " + dialer.Name);
            bool res = dialer.PostStartup(copyData(iface));
            if (res == false)
            {
                string err = dialer.GetLastError();
                if (err == null) err = string.Empty; else err = " - " + err;
                LastError.SetErrorCode(3472924674u);
                LastError.SetErrorText("plugin " + dialer.Name + " failed during startup" + err);
            }
            return res;
        }
        catch (Exception ex)
        {
            Log.Error("plugin " + dialer.Name + " failed during startup", ex);
            LastError.SetErrorCode(3472924674u);
            LastError.SetErrorText("plugin " + dialer.Name + " threw an exception during startup: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Call the plugin's preshutdown method.
    /// </summary>
    public static bool RunPreShutdown()
    {
        InterfaceData iface = GetCurrentInterface();
        IDialerPlugin dialer = GetCurrentPlugin();

        if (dialer == null) return true; // fail open for now; if there is no plugin that is fine.

        try
        {
            Log.Debug("calling PreShutdown on plugin " + dialer.Name);
            bool res = dialer.PreShutdown(copyData(iface));
            if (res == false)
            {
                string err = dialer.GetLastError();
                if (err == null) err = string.Empty; else err = " - " + err;
                LastError.SetErrorCode(3472924675u);
                LastError.SetErrorText("plugin " + dialer.Name + " failed during shutdown" + err);
            }
            return res;
        }
        catch (Exception ex)
        {
            Log.Error("plugin " + dialer.Name + " failed during shutdown", ex);
            LastError.SetErrorCode(3472924675u);
            LastError.SetErrorText("plugin " + dialer.Name + " threw an exception during shutdown: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Call the plugin's postshutdown method.
    /// </summary>
    public static bool RunPostShutdown()
    {
        InterfaceData iface = GetCurrentInterface();
        IDialerPlugin dialer = GetCurrentPlugin();

        if (dialer == null) return true; // fail open for now; if there is no plugin that is fine.

        try
        {
            Log.Debug("calling PostShutdown on plugin " + dialer.Name);
            bool res = dialer.PostShutdown(copyData(iface));
            if (res == false)
            {
                string err = dialer.GetLastError();
                if (err == null) err = string.Empty; else err = " - " + err;
                LastError.SetErrorCode(3472924676u);
                LastError.SetErrorText("plugin " + dialer.Name + " failed during shutdown" + err);
            }
            return res;
        }
        catch (Exception ex)
        {
            Log.Error("plugin " + dialer.Name + " failed during shutdown", ex);
            LastError.SetErrorCode(3472924676u);
            LastError.SetErrorText("plugin " + dialer.Name + " threw an exception during shutdown: " + ex.Message);
            return false;
        }
    }

    public static void NotifyClientConnect(int used)
    {
        InterfaceData iface = GetCurrentInterface();
        IDialerPlugin dialer = GetCurrentPlugin();

        // Notifications have no result, so plugin failures are only logged and never reach the
        // caller.
        if (dialer == null) return;

        try
        {
            Log.Debug("calling OnClientConnect on plugin " + dialer.Name);
            dialer.OnClientConnect(copyData(iface), used);
        }
        catch (Exception ex)
        {
            Log.Error("plugin " + dialer.Name + ".onClientConnect threw an exception", ex);
        }
    }

    public static void NotifyIdle(bool idle)
    {
        InterfaceData iface = GetCurrentInterface();
        IDialerPlugin dialer = GetCurrentPlugin();

        if (dialer == null) return;

        try
        {
            Log.Debug("calling OnIdle on plugin " + dialer.Name + ": " + idle);
            dialer.OnIdle(copyData(iface), idle);
        }
        catch (Exception ex)
        {
            Log.Error("plugin " + dialer.Name + ".OnIdle threw an exception", ex);
        }
    }

    public static bool CheckOkToPause()
    {
        InterfaceData iface = GetCurrentInterface();
        IDialerPlugin dialer = GetCurrentPlugin();

        if (dialer == null) return true; // fail open for now; if there is no plugin that is fine.

        try
        {
            Log.Debug("calling IsOkToPause on plugin " + dialer.Name);
            return dialer.IsOkToPause(copyData(iface));
        }
        catch (Exception ex)
        {
            Log.Error("plugin " + dialer.Name + ".IsOkToPause threw an exception", ex);
            // An exception counts as permission to pause, the same as when there is no plugin.
            return true;
        }
    }

    /// <summary>
    /// Get the InterfaceData associated with the current internet interface, if any.
    /// </summary>
    /// <returns></returns>
    private static InterfaceData GetCurrentInterface()
    {
        InterfaceData iface = null;
        try
        {
            IxledorState cs = IxledorNOWService.GetIxledorState();
            // The loop does not stop early, so if several interfaces match the GUID the last one
            // wins.
            foreach (InterfaceData i in cs.interfaceList)
            {
                if (Ixledor.Library.Comparators.CompareGuidStrings(i.Guid, cs.data.internetGuid))
                {
                    iface = i;
                }
            }
        }
        catch (Exception) { /* just return null */ }
        return iface;
    }

    private static IDialerPlugin GetCurrentPlugin()
    {
        IDialerPlugin plugin = null;
        try
        {
            // The interface is looked up again here, so each dispatcher call reads the service
            // state twice.
            InterfaceData iface = GetCurrentInterface();
            if (iface != null) plugin = iface.dialerPlugin;
        }
        catch (Exception) { /* just return null */ }
        return plugin;
    }
}

internal sealed class AdapterPowerController
{
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
    static extern uint GetWindowsDirectory(System.Text.StringBuilder lpBuffer, uint uSize);

    protected static readonly ILog Log = LogManager.GetLogger(typeof(AdapterPowerController));

    private static string safemode_file = Directories.Cache(Ixledor.BuildVersion.ProductTag) + @"NET-Safe-Mode.bin";

    private static string safemode_file2 = Directories.Cache(Ixledor.BuildVersion.ProductTag) + @"NET-Safe-Mode2.bin";

    public static AdapterPowerManagementState DefaultPowerState = AdapterPowerManagementState.ALWAYS_ON;

    /// <summary>
    /// Sets the adapter power management setting of the given interface.
    /// </summary>
    /// <param name="power_state"></param>
    internal static void EnableAdapterPowerSaving(string power_state)
    {
        SetAdapterPowerSaving(power_state, true);
    }

    internal static void SetAdapterPowerSaving(string power_state, bool stateValue)
    {
        try
        {
            Log.Debug("updating registry - power saving state");

            bool powerSaving = stateValue;
            var iface_guids = new System.Collections.Generic.List<string>();
            // The argument is used as an interface GUID, so exactly one adapter is targeted per
            // call.
            iface_guids.Add(power_state);
            SetPowerSaving(powerSaving, iface_guids);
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
        try
        {
            // Each file is deleted in its own try block, so a failure on one does not stop the
            // other from being removed.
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

    private static void SetPowerSaving(bool setOff, System.Collections.Generic.List<string> iface_guids)
    {
        try
        {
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
                        string instance_desc = (string)instance.GetValue("NetCfgInstanceId");
                        string instance_driver = (string)instance.GetValue("DriverDesc");

                        if (!string.IsNullOrEmpty(instance_desc) && !string.IsNullOrEmpty(instance_driver))
                        {
                            foreach (string iface_guid in iface_guids)
                            {
                                if (Ixledor.Library.Comparators.CompareGuidStrings(iface_guid, instance_desc))
                                {
                                    ManagementClass objMC = new ManagementClass("Win32_NetworkAdapterConfiguration");
                                    objMC.Scope.Path = new ManagementPath("root\\CIMV2");
                                    ManagementObjectCollection moc = objMC.GetInstances();
                                    foreach (ManagementObject o in moc)
                                    {
                                        try
                                        {
                                            // Matching is a case-insensitive prefix test of
                                            // SettingID, the adapter GUID, against the instance id.
                                            if (((string)o["SettingID"]).ToLower().StartsWith(instance_desc.ToLower()))
                                            {
                                                Log.Debug("instance found: " + o["PowerManagementSupported"]);
                                                // Put is called only when the value differs, which
                                                // avoids needless WMI writes.
                                                if (((bool)o["PowerManagementSupported"]) != setOff)
                                                {
                                                    Log.Debug("instance needs updating to " + setOff);
                                                    o.SetPropertyValue("PowerManagementSupported", setOff);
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
            Log.Error("unable to update NDIS registry settings for power management - ", ex);
        }
    }
}

internal sealed class IpAddressPicker
{
    private static IpChooser.IpInformation info = new IpChooser.IpInformation();
    protected static readonly ILog Log = LogManager.GetLogger(typeof(IpAddressPicker));

    public static void Load(IpChooser.IpInformation data)
    {
        // Loading replaces the shared static state for all callers, then cleans it and may persist
        // the cleaned copy.
        info = data;
        clean_ipinfo();
    }

    /// <summary>
    /// removes bad data from the stored IpInformation.
    /// </summary>
    private static void clean_ipinfo()
    {
        bool changed = false;

        // dunno why it's a list, but let's remove duplicates anyway.
        bool removed = false;
        var newiplist = new System.Collections.Generic.List<IpChooser.AvoidedIPRange>();
        foreach (IpChooser.AvoidedIPRange r in info.avoidedIps)
        {
            // Contains uses AvoidedIPRange equality, so the first occurrence of each entry is kept
            // in its original order.
            if (!newiplist.Contains(r))
            {
                // Zero ip or mask entries are invalid because they would match every address.
                // Blacklist entries below are only deduplicated, not checked for zero.
                if (r.mask == 0 || r.ip == 0)
                {
                    removed = true; // contains an invalid range
                }
                else
                {
                    newiplist.Add(r);
                }
            }
            else removed = true; // already exists
        }
        if (removed)
        {
            info.avoidedIps = newiplist;
            changed = true;
        }

        // same for the blacklist
        removed = false;
        newiplist = new System.Collections.Generic.List<IpChooser.AvoidedIPRange>();
        foreach (IpChooser.AvoidedIPRange r in info.blackListedIps)
        {
            if (!newiplist.Contains(r))
            {
                newiplist.Add(r);
            }
            else removed = true; // already exists
        }
        if (removed)
        {
            info.blackListedIps = newiplist;
            changed = true;
        }

        // if we changed anything, save the settings.
        if (changed) SettingsPersistence.SaveSettings();
    }

    public static IpChooser.IpInformation GetInformation()
    {
        return info;
    }

    /// <summary>
    /// Get an IpV4 address appropriate for hosting a hotspot from its native subnet.
    /// </summary>
    /// <returns></returns>
    public static string PickIp()
    {
        // The result status is discarded. Callers that need to know whether choosing failed should
        // use ChooseHotspotIP.
        ActionResult A = new ActionResult();
        return ChooseHotspotIP(false, out A);
    }

    public static string ChooseHotspotIP(bool ignoreLastUsedAddress, out ActionResult res)
    {
        res = new ActionResult();
        // if we were already using an ip range that's been selected, just use that.
        if (!ignoreLastUsedAddress && !string.IsNullOrEmpty(info.lastUsedIp))
            return info.lastUsedIp;

        // if another service chose a specific ip range, we have to use that.
        if (!String.IsNullOrEmpty(info.staticRange) && Ixledor.Hotspot.Licensing.HotspotLicense.getInstance().allow(Ixledor.Licensing.Feature.simplePrefPreferredRange))
        {
            // The static range is returned even when validation fails. Callers must check res, and
            // lastUsedIp is only updated on success.
            res = ValidateStaticRange(info.staticRange);
            if (res.res) info.lastUsedIp = info.staticRange;
            return info.staticRange;
        }

        DateTime now = DateTime.Now;

        // load ip ranges that we know about in the past
        loadNetworkPrioritiesRegReg("DNSSuffix");
        loadNetworkPrioritiesRegReg("LocalMappedNetworkName");
        loadNetworkPrioritiesRegReg("LocalOpenNetworkName");

        // now, load all of windows' current ip ranges
        try
        {
            string ignoreGuid = HotspotManager.GetCurrentApGuid();
            foreach (System.Net.NetworkInformation.NetworkInterface i in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                // The hotspot's own adapter is skipped, otherwise its current range would always
                // be seen as a conflict with itself.
                if (Comparators.CompareGuidStrings(ignoreGuid, i.Id))
                    continue;
                foreach (System.Net.NetworkInformation.UnicastIPAddressInformation j in i.GetIPProperties().UnicastAddresses)
                {
                    try
                    {
                        if (j.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            System.Net.IPAddress netmask = j.IPv4Mask;
                            // IPv4Mask may be null; assume a /24 then.
                            if (netmask == null)
                                netmask = System.Net.IPAddress.Parse("255.255.255.0");
                            var ip = Ixledor.Library.IpFunctions.IpStringToUlong(j.Address.ToString());
                            var mask = Ixledor.Library.IpFunctions.IpStringToUlong(netmask.ToString());

                            // in rare cases, netmask is 0 even if dhcp is on, like microsoft's teredo interface.
                            // also, the ip might be zero if the dhcp request has timed out.
                            if (mask == 0) mask = 0xffffff;

                            // only accept private ranges
                            if ((ip & 0xF0FF) == 0x10AC // 172.16.0.0/12
                                || (ip & 0xFFFF) == 0xA8C0 // 192.168.0.0/16
                                || (ip & 0xFF) == 0x0A) // 10.0.0.0/8
                            {
                                addAvoidedIp(ip & mask, mask);
                            }
                        }
                    }
                    catch (Exception err) { Log.Error("getting ip address information", err); }
                }
            }
        }
        catch (Exception err) { Log.Error("getting ip address information", err); }

        // This re-checks the last range against the now-updated avoided list. It is reached only
        // when ignoreLastUsedAddress is true or no range was stored.
        if (!String.IsNullOrEmpty(info.lastUsedIp))
            if (isSafeIP(Ixledor.Library.IpFunctions.IpStringToUlong(info.lastUsedIp)))
                return info.lastUsedIp;

        Random rand = new Random();
        // Starting at a random offset spreads hosts across 10.0.x.0. The modulo wraps the scan so
        // every candidate in the loop is still tried once.
        int startat = rand.Next(0, 254);
        for (int i = 0; i <= 254; i++)
        {
            string test = "10.0." + ((i + startat) % 255) + ".0";
            if (isSafeIP(Ixledor.Library.IpFunctions.IpStringToUlong(test)))
            {
                info.lastUsedIp = test;
                return info.lastUsedIp;
            }
        }

        // The 172 ranges are tried only if no 10.0.x.0 range was free, and 192.168 ranges only
        // after that. This keeps the order 10, then 172, then 192.168.
        int startat2 = rand.Next(0, 15);
        for (int i = 0; i <= 15; i++)
        {
            string test = "172." + (16 + ((i + startat2) % 16)) + ".0.0";
            if (isSafeIP(Ixledor.Library.IpFunctions.IpStringToUlong(test)))
            {
                info.lastUsedIp = test;
                return info.lastUsedIp;
            }
        }

        startat = rand.Next(0, 254);
        for (int i = 0; i <= 254; i++)
        {
            string test = "192.168." + ((i + startat) % 255) + ".0";
            if (isSafeIP(Ixledor.Library.IpFunctions.IpStringToUlong(test)))
            {
                info.lastUsedIp = test;
                return info.lastUsedIp;
            }
        }

        // the oldest ip that we've used has probably timed out.
        if (info.avoidedIps.Count > 0 && info.avoidedIps[info.avoidedIps.Count - 1].lastSeen.CompareTo(now) > 0)
        {
            // remove those bad ips
            info.avoidedIps.RemoveAt(info.avoidedIps.Count - 1);

            // and try again
            return ChooseHotspotIP(true, out res);
        }

        // On total failure res is set to false, but the old lastUsedIp is still returned, which
        // may be null or empty.
        res.err.errorCode = 3472904195u;
        res.err.errorText = "Failed to choose an IP for the hotspot.";
        res.res = false;
        return info.lastUsedIp; // return the old ip - yeah it's an ugly case, but the other fallbacks are uglier.
    }

    /// <summary>
    /// Tries to read temporary ip ranges from the registry.  This also means adding
    /// them to the list of ip ranges to avoid
    /// </summary>
    private static void loadNetworkPrioritiesRegReg(string name)
    {
        try
        {
            uint mask = 0xffffff;
            string s = Ixledor.Library.Registry.ReadString(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Ixledor\Priorities", name);
            if (!string.IsNullOrEmpty(s))
            {
                Log.Debug("read ip from registry: " + name + " => " + s);
                uint ip = Ixledor.Library.IpFunctions.IpStringToUlong(s);
                if (ip != 0)
                {
                    Log.Debug("read ip from registry: " + name + " => " + ip);
                    addAvoidedIp(ip & mask, mask);
                }
            }
        }
        catch (Exception err)
        {
            Log.Error("reading registry entry " + name + " for network priorities", err);
        }
    }

    /// <summary>
    /// Checks if a given ip is contained within the list of avoided ip ranges.
    /// </summary>
    /// <param name="ip"></param>
    /// <returns></returns>
    private static bool isSafeIP(uint ip)
    {
        try
        {
            Log.Debug("testing ip: " + Ixledor.Library.IpFunctions.UlongToIpString(ip));
            bool isBlacklisted = false;
            foreach (IpChooser.AvoidedIPRange i in info.blackListedIps)
            {
                // The comparison is done under the avoided range's own mask. A /16 entry therefore
                // rules out every /24 inside it, while a candidate's host bits outside that mask
                // are ignored.
                if ((ip & i.mask) == (i.ip & i.mask))
                {
                    Log.Debug("blacklisted ip range: " + Ixledor.Library.IpFunctions.UlongToIpString(i.ip));
                    isBlacklisted = true;
                    break;
                }
            }

            if (!isBlacklisted)
            {
                foreach (IpChooser.AvoidedIPRange i in info.avoidedIps)
                {
                    if ((ip & i.mask) == (i.ip & i.mask))
                    {
                        Log.Debug("ANTI conflicting ip found: " + Ixledor.Library.IpFunctions.UlongToIpString(i.ip));
                        isBlacklisted = true;
                        break;
                    }
                }
            }

            return !isBlacklisted;
        }
        catch (Exception err) { Log.Error("test isSafeIP: " + ip, err); }
        // If checking fails, the range is treated as unsafe, so a faulty list makes the picker
        // skip that candidate rather than hand it out.
        return false;
    }

    /// <summary>
    /// Records an ip address range so that no other address ranges that conflict are used.
    /// </summary>
    /// <param name="ip"></param>
    /// <param name="mask"></param>
    private static void addAvoidedIp(uint ip, uint mask)
    {
        // A zero ip or mask would make the range match every address in isSafeIP, so such entries
        // are dropped. This is the same rule clean_ipinfo applies to stored ranges.
        if (ip == 0 || mask == 0)
            return;

        IpChooser.AvoidedIPRange avoid = new IpChooser.AvoidedIPRange();
        avoid.ip = ip;
        avoid.mask = mask;
        // Any existing entry with the same range is removed first, so each range appears once. The
        // newest sighting sits at index 0 and the oldest drifts to the end of the list.
        info.avoidedIps.RemoveAll(delegate(IpChooser.AvoidedIPRange x) { return (x.ip == ip) && (x.mask == mask); });
        // The picker's retry path removes entries from the end of the list, so the front must hold
        // the most recently seen ranges.
        info.avoidedIps.Insert(0, avoid);
    }

    internal static string GetStaticRange()
    {
        return info.staticRange;
    }

    internal static ActionResult ValidateStaticRange(string ipv4addr)
    {
        return ValidateAddress(ipv4addr, HotspotManager.GetCurrentApGuid());
    }

    internal static ActionResult ValidateAddress(string ipv4addr, string ignoreGuid)
    {
        ActionResult res = new ActionResult();
        res.err.errorCode = 0;
        res.res = true;
        try
        {
            // The requested string is converted once and checked against every IPv4 address of
            // every adapter except ignoreGuid.
            Log.Debug("setting static range to " + ipv4addr + " for connection guid " + ignoreGuid);
            uint request = Ixledor.Library.IpFunctions.IpStringToUlong(ipv4addr);
            foreach (System.Net.NetworkInformation.NetworkInterface i in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                Log.Debug("busy with interface: " + i.Name + " -> " + i.Id);
                if (Comparators.CompareGuidStrings(ignoreGuid, i.Id))
                    continue;
                foreach (System.Net.NetworkInformation.UnicastIPAddressInformation j in i.GetIPProperties().UnicastAddresses)
                {
                    try
                    {
                        if (j.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            System.Net.IPAddress netmask = j.IPv4Mask;
                            // IPv4Mask may be null; assume a /24 then.
                            if (netmask == null)
                                netmask = System.Net.IPAddress.Parse("255.255.255.0");
                            var have = Ixledor.Library.IpFunctions.IpStringToUlong(j.Address.ToString());
                            var mask = Ixledor.Library.IpFunctions.IpStringToUlong(netmask.ToString());

                            // in rare cases, netmask is 0 even if dhcp is on, like microsoft's teredo interface.
                            // also, the ip might be zero if the dhcp request has timed out.
                            if (mask == 0) mask = 0xffffff;

                            if (((have & mask) == (request & mask)) || ((have & 16777215) == (request & 16777215)))
                            {
                                Log.Error("conflicting ip range: " + i.Name + ": " + j.Address.ToString());
                                res.err.errorCode = 3472904197u;
                                res.err.errorText = "Sorry, " + ipv4addr + " is already in use by " + i.Name + ".  You may need to disable this interface to use this range with " + ThemeFactory.GetDefaultTheme().NameShort + ".";
                                res.res = false;
                                return res;
                            }
                        }
                    }
                    catch (Exception err) { Log.Error("getting ip address information", err); }
                }
            }
        }
        catch (Exception err) { Log.Error("getting ip address information", err); }

        try
        {
            string sicsRange = Ixledor.Library.Registry.ReadString(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Ixledor\Priorities", "DNSSuffix");
            string sicsMobileRange = Ixledor.Library.Registry.ReadString(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Ixledor\Priorities", "LocalMappedNetworkName");
            string rsicsv4Range = Ixledor.Library.Registry.ReadString(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Ixledor\Priorities", "LocalOpenNetworkName");
            // Reserved values are compared by whole address, not by range, so only an exact match
            // with a stored value is rejected here. An address the parser cannot read and an
            // absent value may both convert to the same number.
            if (Ixledor.Library.IpFunctions.IpStringToUlong(ipv4addr) == Ixledor.Library.IpFunctions.IpStringToUlong(sicsRange) ||
                Ixledor.Library.IpFunctions.IpStringToUlong(ipv4addr) == Ixledor.Library.IpFunctions.IpStringToUlong(sicsMobileRange) ||
                Ixledor.Library.IpFunctions.IpStringToUlong(ipv4addr) == Ixledor.Library.IpFunctions.IpStringToUlong(rsicsv4Range))
            {
                Log.Error("Tried to set a reserved static range");
                res.err.errorCode = 3472904198u;
                res.err.errorText = "Sorry, " + ipv4addr + " cannot be used, it has been reserved for " + ThemeFactory.GetDefaultTheme().NameShort + ".";
                res.res = false;
                return res;
            }
        }
        catch (Exception err) { Log.Error("trying to read registry entry for ip range blacklists.", err); }

        return res;
    }

    internal static ActionResult SetStaticRange(string str)
    {
        ActionResult res = new ActionResult();
        res.err.errorCode = 0;
        res.res = true;
        // This overwrites the defaults set above. The static range is stored only if validation
        // succeeds, and otherwise stays unchanged.
        res = ValidateStaticRange(str);
        if (res.res)
        {
            info.staticRange = str;
        }
        return res;
    }
}
