using IpChooser = Ixledor.Daemon.IpChooser;
using System;
using log4net;
using Ixledor.Daemon;
using Ixledor.Branding;
using Ixledor.Library;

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
        ActionResult res;
        return ChooseHotspotIP(false, out res);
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
        loadNetworkPriorityFromRegistry("DNSSuffix");
        loadNetworkPriorityFromRegistry("LocalMappedNetworkName");
        loadNetworkPriorityFromRegistry("LocalOpenNetworkName");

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
    private static void loadNetworkPriorityFromRegistry(string name)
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

    internal static ActionResult SetStaticRange(string range)
    {
        // The static range is stored only if validation succeeds, and otherwise stays unchanged.
        ActionResult res = ValidateStaticRange(range);
        if (res.res)
        {
            info.staticRange = range;
        }
        return res;
    }
}
