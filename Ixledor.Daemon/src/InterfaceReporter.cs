/*
 * Builds the daemon's list of network interfaces and turns NAT sharing on and off.
 * BuildInterfaceList starts from the NAT layer's interface list and converts each entry to the
 * daemon type. It then fills in sharing modes and restriction flags, and lets dialer plugins and
 * then shareable plugins update, add or drop entries by GUID. LogInterfaces calls it, removes the
 * hosted-network device reported by HostedNetworkControl, and logs every remaining entry before
 * returning them as an array. StartSharing needs a stored access point GUID and points NAT from
 * the stored internet interface to it; StopSharing disables client NAT and flushes the firewall.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceProcess;
using log4net;

using Ixledor.Branding;
using NdisApi;
using Daemon = Ixledor.Daemon;
using Library = Ixledor.Library;
using NAT = Ixledor.NAT;
using Plugin = Ixledor.Plugin;
using Language = Ixledor.Language;


/// <summary>
/// Holds only static members and is used without creating an instance.
/// </summary>
internal sealed class InterfaceReporter
{
    /// <summary>
    /// One log4net logger is shared by all methods; every message text is looked up by key through
    /// Language.Strings rather than written inline.
    /// </summary>
    protected static readonly ILog logger = LogManager.GetLogger(typeof(InterfaceReporter));

    /// <summary>
    /// Returns the same entries BuildInterfaceList produces, minus the hosted-network device on
    /// Windows 7 or later. Each entry's fields, modes, restriction, wireless details and plugin
    /// settings are logged before the array is returned.
    /// </summary>
    public static Daemon.InterfaceData[] LogInterfaces()
    {
        // This call sits outside the try, so an exception while building reaches the caller. A
        // failure in the hosted-network lookup below is only logged and leaves the list
        // unfiltered.
        List<Daemon.InterfaceData> interfaces = BuildInterfaceList();

        try
        {
            // The hosted-network lookup runs only on Windows 7 or later; on older systems no entry
            // is removed.
            if ( Library.OS.IsAtLeastWin7() )
            {
                string guid = HostedNetworkControl.GetHostedNetworkDeviceId();

                foreach (Daemon.InterfaceData dat in interfaces)
                {
                    // The match uses CompareGuidStrings rather than plain string equality, and
                    // only the first matching entry is removed.
                    if (Library.Comparators.CompareGuidStrings(dat.Guid, guid))
                    {
                        // Removing while enumerating interfaces is only allowed because the loop breaks
                        // at once; continuing after Remove would make the enumerator throw.
                        interfaces.Remove(dat);
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // If the lookup throws, the list keeps every interface and logging still runs.
            logger.Error(Language.Strings.GetString("Exception_Slash_Backtrace"), ex);
        }

        //print out our defined list of active interfaces, for debugging purposes
        logger.Info(Language.Strings.GetString("Active_Interfaces"));
        logger.Info(Language.Strings.GetString("Active_Interfaces_Titles"));
        // Each entry is logged as a block of lines. Modes, restriction, wireless data, plugins and
        // plugin settings appear only when present, and ExtraData.rii and wii are null-checked
        // before their fields are read.
        foreach (var connection in interfaces)
        {
            logger.Info(Language.Strings.GetString("Hash") + connection.Name);
            logger.Info(Language.Strings.GetString("Hash_Yet_Again") + connection.Guid);
            logger.Info(Language.Strings.GetString("Hash_Yet_Again_Index") + connection.Index);
            logger.Info(Language.Strings.GetString("Hash_Yet_Again_Mac") + connection.Mac);
            logger.Info(Language.Strings.GetString("Hash_Yet_Again_Ip") + connection.Ip);
            logger.Info(Language.Strings.GetString("Hash_Yet_Again_Type") + connection.Type);
            logger.Info(Language.Strings.GetString("Hash_Yet_Again_Speed") + connection.Speed);
            logger.Info(Language.Strings.GetString("Hash_Yet_Again_State") + connection.State);
            // BuildInterfaceList assigns a non-null array to every entry it returns, so Length is
            // read without a null check. An empty array means no sharing mode was found.
            if(connection.SupportedModes.Length > 0)
            {
                logger.Info(Language.Strings.GetString("Hash_Modes"));
                foreach (Daemon.SharingMode sm in connection.SupportedModes)
                {
                    logger.Info(Language.Strings.GetString("Hash_Mode_Name") + sm.mode + Language.Strings.GetString("Hash_Mode_Enc") + sm.enc);
                }
            }
            if (connection.ExtraData.rii != null && connection.ExtraData.rii.Restricted)
            {
                logger.Info(Language.Strings.GetString("Hash_Restricted"));
            }
            if (connection.ExtraData.wii != null)
            {
                logger.Info(Language.Strings.GetString("Hash_Wireless_Net") + connection.ExtraData.wii.NetworkName);
                logger.Info(Language.Strings.GetString("Hash_Wireless_Chan") + connection.ExtraData.wii.Channel);
            }
            if(connection.dialerPlugin != null)
            {
                logger.Info(Language.Strings.GetString("Hash_Upstream_Dialer") + connection.dialerPlugin.Name);
            }
            // Settings are logged per collection: first the collection name, then the Name of each
            // setting fetched by its key.
            foreach(Plugin.Settings.PluginSettingCollection collection in connection.upstreamSettings)
            {
                logger.Info(Language.Strings.GetString("Hash_Upstream_Dialer_Setting_Class") + collection.name);
                foreach(string key in collection.settings.Keys)
                {
                    logger.Info(Language.Strings.GetString("Hash_Upstream_Dialer_Setting_Name") + collection.settings[key].Name);
                }
            }
            if (connection.shareablePlugin != null)
            {
                logger.Info(Language.Strings.GetString("Hash_Downstream_Sharer") + connection.shareablePlugin.Name);
            }
            foreach (Plugin.Settings.PluginSettingCollection collection in connection.downstreamSettings)
            {
                logger.Info(Language.Strings.GetString("Hash_Downstream_Sharer_Setting_Class") + collection.name);
                foreach (string key in collection.settings.Keys)
                {
                    logger.Info(Language.Strings.GetString("Hash_Upstream_Dialer_Setting_Name") + collection.settings[key].Name);
                }
            }
        }
        logger.Info(Language.Strings.GetString("Active_Interfaces"));
        // ToArray copies the filtered list into a new array for the caller.
        return interfaces.ToArray();
    }

    /// <summary>
    /// Order matters here. NAT interfaces are converted and given defaults first, then restriction
    /// flags are reset, then dialer plugins merge in, and shareable plugins merge in last. A later
    /// stage overwrites what an earlier one set, so a shareable adapter with the GUID of a
    /// dialer-made entry updates that same entry.
    /// </summary>
    public static List<Daemon.InterfaceData> BuildInterfaceList()
    {
        List<NAT.Interfaces.InterfaceData> natInterfaces = NAT.Interfaces.GetInterfaceList();

        //recast to the daemon interface
        List<Daemon.InterfaceData> interfaces = new List<Daemon.InterfaceData>();
        foreach(NAT.Interfaces.InterfaceData natInterface in natInterfaces)
        {
            // Fields assigned in the passes below overwrite whatever FromBase gave them.
            interfaces.Add(Daemon.InterfaceData.FromBase(natInterface));
        }

        //check
        foreach (Daemon.InterfaceData dat in interfaces.ToArray())
        {
            dat.WarnNoInternet = true;
            dat.SupportedModes = new Daemon.SharingMode[ 0 ];

            //fill in the type for ethernet interfaces
            if(dat.Type == NAT.Interfaces.InterfaceType.Ethernet || dat.Type == NAT.Interfaces.InterfaceType.Firewire)
            {
                List<Daemon.SharingMode> modes = new List<Daemon.SharingMode>();
                modes.Add(new Daemon.SharingMode(Daemon.SharingType.ETHER, Daemon.EncryptionMethod.NONE));
                dat.SupportedModes = modes.ToArray();
            }
            else if (dat.Type == NAT.Interfaces.InterfaceType.Wifi)
            {
                // Declared outside the try so the finally block can dispose it. If the constructor
                // throws, client is still null; Dispose then throws NullReferenceException, which
                // the inner catch absorbs.
                NativeWifi.WlanClient client = null;

                try
                {
                    client = new NativeWifi.WlanClient();

                    NativeWifi.WlanClient.WlanInterface[] wlanInterfaces = client.Interfaces;
                    foreach (NativeWifi.WlanClient.WlanInterface wlanIface in wlanInterfaces)
                    {
                        // Finds the WLAN interface with the same GUID. The break below stops after
                        // the first match, and an entry with no match keeps its empty mode array.
                        if (Library.Comparators.CompareGuidStrings(dat.Guid, wlanIface.InterfaceGuid.ToString()))
                        {
                            List<Daemon.SharingMode> modes = new List<Daemon.SharingMode>();

                            // AP support and ad hoc support are probed in separate try blocks, so
                            // a failure in one still lets the other add its modes.
                            try
                            {
                                // AP with WPA2 is offered only on Windows 7 or later, and only
                                // when the adapter reports hosted network support.
                                if (Library.OS.IsAtLeastWin7() && wlanIface.GetHostedNetworkSupport())
                                {
                                    modes.Add(new Daemon.SharingMode(Daemon.SharingType.AP, Daemon.EncryptionMethod.WPA2));
                                }
                            }
                            catch (Exception ex)
                            {
                                logger.Error(Language.Strings.GetString("Hash_AP_Support_Failed"), ex);
                            }

                            try
                            {
                                // Only open-authentication pairs are mapped: open with no cipher
                                // gives unencrypted ad hoc, open with WEP gives ad hoc WEP, and
                                // every other pair is ignored. Example: an adapter with hosted
                                // support reporting (open, none), (open, WEP) and one other pair
                                // ends with AP/WPA2, ADHOC/NONE and ADHOC/WEP. A repeated pair
                                // would add a repeated mode.
                                NativeWifi.Wlan.DOT11_AUTH_CIPHER_PAIR[] pairs = wlanIface.GetAdHocAuthCipherPairs();
                                foreach (NativeWifi.Wlan.DOT11_AUTH_CIPHER_PAIR pair in pairs)
                                {
                                    if (pair.AuthAlgoId == NativeWifi.Wlan.DOT11_AUTH_ALGORITHM.DOT11_AUTH_ALGO_80211_OPEN &&
                                        pair.CipherAlgoId == NativeWifi.Wlan.DOT11_CIPHER_ALGORITHM.DOT11_CIPHER_ALGO_NONE)
                                    {
                                        modes.Add(new Daemon.SharingMode(Daemon.SharingType.ADHOC, Daemon.EncryptionMethod.NONE));
                                    }
                                    else if (pair.AuthAlgoId == NativeWifi.Wlan.DOT11_AUTH_ALGORITHM.DOT11_AUTH_ALGO_80211_OPEN &&
                                        pair.CipherAlgoId == NativeWifi.Wlan.DOT11_CIPHER_ALGORITHM.DOT11_CIPHER_ALGO_WEP)
                                    {
                                        modes.Add(new Daemon.SharingMode(Daemon.SharingType.ADHOC, Daemon.EncryptionMethod.WEP));
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                logger.Error(Language.Strings.GetString("Hash_Adhoc_Support_Failed"), ex);
                            }

                            // Assigned even when both probes failed; the entry then gets an empty
                            // array.
                            dat.SupportedModes = modes.ToArray();

                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    //wireless not supported?
                }
                finally
                {
                    //always make sure to close the client
                    try
                    {
                        client.Dispose();
                        client = null;
                    }
                    catch(Exception)
                    {
                        client = null;
                    }
                }
            }
        }

        //update the extra data
        foreach (Daemon.InterfaceData dat in interfaces.ToArray())
        {
            dat.ExtraData.rii = new NAT.Interfaces.RestrictionInterfaceInformation();
            dat.ExtraData.rii.Restricted = false;
            //Test restriction
            if ( dat.Type == NAT.Interfaces.InterfaceType.Internal ||
                 dat.Type == NAT.Interfaces.InterfaceType.SharedVirtual ||
                 dat.Type == NAT.Interfaces.InterfaceType.SharedVirtualIP )
            {
                dat.ExtraData.rii.Restricted = true;
            }
        }

        //Parse all plugins

        //  dialer
        try
        {
            // The outer try covers fetching the plugin list, and the inner try covers one plugin
            // at a time. A failing plugin is logged and skipped while the others still run. This
            // includes an Instance that does not implement IDialerPlugin, where the as cast gives
            // null and GetAdapters throws. An exception partway through skips that plugin's
            // remaining adapters.
            foreach (Plugin.AvailablePlugin availablePlugin in PluginHost.GetInstance().GetDialerPlugins())
            {
                try
                {
                    foreach (Plugin.PluggableAdapter pluggableAdapter in (availablePlugin.Instance as Plugin.IDialerPlugin).GetAdapters())
                    {
                        bool exists = false;
                        // A fresh snapshot per adapter lets entries be removed from interfaces
                        // inside the loop. A removed entry stays in this snapshot but is absent
                        // from the next adapter's.
                        foreach (Daemon.InterfaceData data in interfaces.ToArray())
                        {
                            // On a GUID match the adapter updates the existing entry. Name, IP and
                            // MAC change only when non-empty, speed only when non-negative, and
                            // hasInternet only when true, so a plugin can set internet access but
                            // never clear it. Type, WarnNoInternet and dialerPlugin are always
                            // overwritten.
                            if (Library.Comparators.CompareGuidStrings(data.Guid, pluggableAdapter.GUID))
                            {
                                exists = true;

                                if (!String.IsNullOrEmpty(pluggableAdapter.Name))
                                {
                                    data.Name = pluggableAdapter.Name;
                                }
                                if (!String.IsNullOrEmpty(pluggableAdapter.Ip))
                                {
                                    data.Ip = pluggableAdapter.Ip;
                                }
                                if (!String.IsNullOrEmpty(pluggableAdapter.Mac))
                                {
                                    data.Mac = pluggableAdapter.Mac;
                                }
                                if (pluggableAdapter.Speed >= 0)
                                {
                                    data.Speed = pluggableAdapter.Speed;
                                }
                                if (pluggableAdapter.hasInternet)
                                {
                                    data.hasInternet = pluggableAdapter.hasInternet;
                                }
                                // Medium is cast straight to InterfaceType, so the plugin's medium
                                // values must match that enum numerically.
                                data.Type = (Ixledor.NAT.Interfaces.InterfaceType)pluggableAdapter.Medium;
                                data.WarnNoInternet = pluggableAdapter.WarnNoInternet;
                                data.dialerPlugin = pluggableAdapter.dialerInterface;

                                // The adapter's settings are gathered into one collection keyed by
                                // setting Name. The old upstream settings are cleared first, so
                                // the entry ends with only this collection, and a later matching
                                // adapter replaces it again. An exception from Add is caught by
                                // the per-plugin catch.
                                Plugin.Settings.PluginSettingCollection pluginSettings = new Plugin.Settings.PluginSettingCollection(data.dialerPlugin);
                                foreach (Plugin.Settings.PluginSetting setting in pluggableAdapter.settings)
                                {
                                    pluginSettings.settings.Add(setting.Name, setting);
                                }
                                data.upstreamSettings.Clear();
                                data.upstreamSettings.Add(pluginSettings);
                            }
                            else
                            {
                                //If we disable a normal interface and create a virtual device (like this plugin, or your daemon)
                                //A mac/ip/whatever collision may force us to override
                                //Otherwise we get conflicts
                                try
                                {
                                    // An entry whose GUID appears in overriddenGuids is dropped
                                    // from the result. Any failure here, including a null
                                    // overriddenGuids, is swallowed and the scan carries on. An
                                    // entry matching the adapter's own GUID takes the branch above
                                    // and is never removed here.
                                    foreach (string guid in pluggableAdapter.overriddenGuids)
                                    {
                                        if (Library.Comparators.CompareGuidStrings(data.Guid, guid))
                                        {
                                            //Remove the interface and break
                                            interfaces.Remove(data);
                                            break;
                                        }
                                    }
                                }
                                catch (Exception)
                                {

                                }
                            }
                        }

                        // No entry had the adapter's GUID, so a new one is built. Its type is
                        // Plugin whatever Medium says, and it starts with an empty mode array.
                        // Unlike updates, name, IP, MAC and hasInternet are copied even when empty
                        // or false; a negative speed is not copied.
                        if (!exists)
                        {
                            Daemon.InterfaceData newData = new Daemon.InterfaceData();

                            newData.Name = pluggableAdapter.Name;
                            newData.Guid = pluggableAdapter.GUID;
                            newData.Ip = pluggableAdapter.Ip;
                            newData.Mac = pluggableAdapter.Mac;
                            newData.Type = Ixledor.NAT.Interfaces.InterfaceType.Plugin;
                            if (pluggableAdapter.Speed >= 0)
                            {
                                newData.Speed = pluggableAdapter.Speed;
                            }
                            newData.hasInternet = pluggableAdapter.hasInternet;
                            newData.WarnNoInternet = pluggableAdapter.WarnNoInternet;
                            newData.dialerPlugin = pluggableAdapter.dialerInterface;
                            newData.SupportedModes = new Daemon.SharingMode[0];

                            Plugin.Settings.PluginSettingCollection pluginSettings = new Plugin.Settings.PluginSettingCollection(newData.dialerPlugin);
                            foreach (Plugin.Settings.PluginSetting setting in pluggableAdapter.settings)
                            {
                                pluginSettings.settings.Add(setting.Name, setting);
                            }
                            newData.upstreamSettings.Clear();
                            newData.upstreamSettings.Add(pluginSettings);

                            // rii is set only for restricted adapters; LogInterfaces null-checks
                            // rii before reading it.
                            if (pluggableAdapter.isRestricted)
                            {
                                newData.ExtraData.rii = new NAT.Interfaces.RestrictionInterfaceInformation();
                                newData.ExtraData.rii.Restricted = true;
                            }

                            // The new entry is added to the live list, so a later adapter in this
                            // pass, or a shareable plugin below, can match and update it.
                            interfaces.Add(newData);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(Language.Strings.GetString("Backtrace"), ex);
                }
            }


        }
        catch (Exception ex)
        {
            logger.Error(Language.Strings.GetString("Exception_Slash_Backtrace"), ex);
        }

        // downstream

        try
        {
            // Mirrors the dialer pass with the same per-plugin error handling, but fills
            // shareablePlugin and downstreamSettings and ensures at least one sharing mode.
            // Because it runs after the dialer pass, it can update entries that a dialer plugin
            // created or changed.
            foreach (Plugin.AvailablePlugin availablePlugin in PluginHost.GetInstance().GetShareablePlugins())
            {
                try
                {
                    foreach (Plugin.PluggableAdapter pluggableAdapter in (availablePlugin.Instance as Plugin.IShareablePlugin).GetAdapters())
                    {
                        bool exists = false;
                        foreach (Daemon.InterfaceData data in interfaces.ToArray())
                        {
                            if (Library.Comparators.CompareGuidStrings(data.Guid, pluggableAdapter.GUID))
                            {
                                exists = true;

                                if (!String.IsNullOrEmpty(pluggableAdapter.Name))
                                {
                                    data.Name = pluggableAdapter.Name;
                                }
                                if (!String.IsNullOrEmpty(pluggableAdapter.Ip))
                                {
                                    data.Ip = pluggableAdapter.Ip;
                                }
                                if (!String.IsNullOrEmpty(pluggableAdapter.Mac))
                                {
                                    data.Mac = pluggableAdapter.Mac;
                                }
                                if (pluggableAdapter.Speed >= 0)
                                {
                                    data.Speed = pluggableAdapter.Speed;
                                }
                                if (pluggableAdapter.hasInternet)
                                {
                                    data.hasInternet = pluggableAdapter.hasInternet;
                                }
                                data.Type = (Ixledor.NAT.Interfaces.InterfaceType)pluggableAdapter.Medium;
                                data.WarnNoInternet = pluggableAdapter.WarnNoInternet;
                                data.shareablePlugin = pluggableAdapter.shareableInterface;
                                // An entry with no modes gets a single unencrypted wired mode;
                                // entries that already have modes keep them. Examples are a
                                // dialer-added entry or a Wi-Fi adapter that could not be queried.
                                if (data.SupportedModes == null || data.SupportedModes.Length == 0)
                                {
                                    data.SupportedModes = new Daemon.SharingMode[1];
                                    data.SupportedModes[0] = new Daemon.SharingMode();
                                    data.SupportedModes[0].mode = Daemon.SharingType.ETHER;
                                    data.SupportedModes[0].enc = Daemon.EncryptionMethod.NONE;
                                }

                                Plugin.Settings.PluginSettingCollection pluginSettings = new Plugin.Settings.PluginSettingCollection(data.shareablePlugin);
                                foreach (Plugin.Settings.PluginSetting setting in pluggableAdapter.settings)
                                {
                                    pluginSettings.settings.Add(setting.Name, setting);
                                }
                                // Cleared before adding, so the entry holds only this plugin's
                                // collection; a later matching adapter replaces it.
                                data.downstreamSettings.Clear();
                                data.downstreamSettings.Add(pluginSettings);
                            }
                            else
                            {
                                //If we disable a normal interface and create a virtual device (like this plugin, or your daemon)
                                //A mac/ip/whatever collision may force us to override
                                //Otherwise we get conflicts
                                try
                                {
                                    foreach (string guid in pluggableAdapter.overriddenGuids)
                                    {
                                        if (Library.Comparators.CompareGuidStrings(data.Guid, guid))
                                        {
                                            //Remove the interface and break
                                            interfaces.Remove(data);
                                            break;
                                        }
                                    }
                                }
                                catch (Exception)
                                {

                                }
                            }
                        }

                        // A new shareable entry starts with that same single unencrypted wired
                        // mode, whereas a new dialer entry starts with none.
                        if (!exists)
                        {
                            Daemon.InterfaceData newData = new Daemon.InterfaceData();

                            newData.Name = pluggableAdapter.Name;
                            newData.Guid = pluggableAdapter.GUID;
                            newData.Ip = pluggableAdapter.Ip;
                            newData.Mac = pluggableAdapter.Mac;
                            newData.Type = Ixledor.NAT.Interfaces.InterfaceType.Plugin;
                            if (pluggableAdapter.Speed >= 0)
                            {
                                newData.Speed = pluggableAdapter.Speed;
                            }
                            newData.hasInternet = pluggableAdapter.hasInternet;
                            newData.WarnNoInternet = pluggableAdapter.WarnNoInternet;
                            newData.shareablePlugin = pluggableAdapter.shareableInterface;
                            newData.SupportedModes = new Daemon.SharingMode[1];
                            newData.SupportedModes[0] = new Daemon.SharingMode();
                            newData.SupportedModes[0].mode = Daemon.SharingType.ETHER;
                            newData.SupportedModes[0].enc = Daemon.EncryptionMethod.NONE;

                            Plugin.Settings.PluginSettingCollection pluginSettings = new Plugin.Settings.PluginSettingCollection(newData.shareablePlugin);
                            foreach (Plugin.Settings.PluginSetting setting in pluggableAdapter.settings)
                            {
                                pluginSettings.settings.Add(setting.Name, setting);
                            }
                            newData.downstreamSettings.Clear();
                            newData.downstreamSettings.Add(pluginSettings);

                            if (pluggableAdapter.isRestricted)
                            {
                                newData.ExtraData.rii = new NAT.Interfaces.RestrictionInterfaceInformation();
                                newData.ExtraData.rii.Restricted = true;
                            }

                            interfaces.Add(newData);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(Language.Strings.GetString("Backtrace"), ex);
                }
            }
        }
        catch (Exception ex)
        {
            logger.Error(Language.Strings.GetString("Exception_Slash_Backtrace"), ex);
        }

        //return our list!
        return interfaces;
    }

    /// <summary>
    /// Returns false without touching NAT when no access point GUID is stored. Otherwise it sets
    /// the DHCP server offset, makes the stored internet interface the gateway, makes the access
    /// point the only client interface, and enables client NAT.
    /// </summary>
    public static bool StartSharing()
    {
        try
        {
            logger.Debug(Language.Strings.GetString("Starting_NAT_Service"));
            string apGuid = HotspotManager.GetCurrentApGuid();
            if (String.IsNullOrEmpty(apGuid))
            {
                //make sure the user has actually set up stuff before we attempt to do anything
                return false;
            }

            // The gateway GUID comes from the service's stored state, not from BuildInterfaceList.
            Daemon.IxledorState cndState = Daemon.IxledorNOWService.GetIxledorState();

            logger.Debug(Language.Strings.GetString("Load_Limiter_Offset_From_Settings") + DnsHijackMonitor.ConfigRevision + Language.Strings.GetString("Load_Limiter_Offset_From_Settings_2"));
            // ConfigRevision is cast to int for SetServerOffset; the log line above shows the
            // uncast value.
            Ixledor.NAT.DhcpControl.SetServerOffset((int)DnsHijackMonitor.ConfigRevision);
            logger.Debug(Language.Strings.GetString("Starting_Driver_Control_Center") + cndState.data.internet + Language.Strings.GetString("Starting_Driver_Control_Center_2") + cndState.data.internetGuid + Language.Strings.GetString("Starting_Driver_Control_Center_3") + apGuid + Language.Strings.GetString("Load_Limiter_Offset_From_Settings_2"));
            //yay! we have an external device setting!  start up the DCC..
            Ixledor.NAT.NatControl.SetGatewayInterface(cndState.data.internetGuid);
            // Clearing before adding leaves the access point as the sole client interface.
            Ixledor.NAT.NatControl.ClearClientInterface();
            Ixledor.NAT.NatControl.AddClientInterface(apGuid);
            // NAT is enabled only after the gateway and client interface are set.
            Ixledor.NAT.NatControl.EnableClientNat();
        }
        catch (Exception ex)
        {
            // Any failure above lands here: it is logged, and LastError gets a fixed code and text
            // for callers to read. Steps that already ran are not undone here.
            logger.Error(Language.Strings.GetString("Failed_To_Start_NAT"), ex);
            LastError.SetErrorCode(0xCF006002u);
            LastError.SetErrorText(Language.Strings.GetString("PluginLog_Service_Start_Failed"));
            return false;
        }

        return true;
    }

    /// <summary>
    /// Disables client NAT, then flushes the firewall. If disabling throws, the flush is skipped
    /// and false is returned; unlike StartSharing, no LastError is set.
    /// </summary>
    public static bool StopSharing()
    {
        try
        {
            Ixledor.NAT.NatControl.DisableClientNat();
            Ixledor.NAT.FirewallControl.FlushFirewall();
        }
        catch (Exception ex)
        {
            logger.Error(Language.Strings.GetString("Failed_To_Stop_NAT"), ex);
            return false;
        }

        return true;
    }
}
