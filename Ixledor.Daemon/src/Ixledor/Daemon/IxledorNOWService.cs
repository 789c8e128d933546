/*
 * Runs the hotspot daemon's core control. It loads persisted state, starts and stops sharing
 * through a fixed chain of adapter, firewall, plugin and sharing steps, and tracks which clients
 * are connected. StartWith and Stop both hold hotspotConfigureMutex while they run their chains.
 * Every status change goes through setIxledorStatus under StatusLock, which raises StatusChanged
 * on a new thread. Client tracking takes two passes: RefreshClientStates resets each client's
 * tmpState, then a mode-specific routine marks the clients it finds in the hosted-network peer
 * list or the neighbor table, and the pass compares tmpState with state to record connections and
 * disconnections.
 */
using System;
using System.Threading;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using NativeWifi;
using static NativeWifi.Wlan;
using System.Text;
using System.IO;
using System.Security.Principal;
using System.Security.AccessControl;

using NETWORKLIST;
using NETCONLib;
using log4net;
using NdisApiWrapper;

using Ixledor.Library.Threading;
using Ixledor.Library;

using Ixledor.NAT;
using static Ixledor.NAT.Interfaces;

using Ixledor.DriverDbClient;

using Ixledor.Hotspot.Licensing;

namespace Ixledor.Daemon {
    ///////////////////////////////////////////////////////////////////////////////
    public partial class IxledorNOWService {
        /// <summary>
        /// RetryStart only calls StartWith without force while SuccessiveFailedStarts is below this
        /// limit. With 2, two failed starts in a row stop automatic retries until a successful
        /// start resets the counter to 0.
        /// </summary>
        public const int                        MaxSuccessiveFailedAutoStarts = 2;

        /// <summary>
        /// Error codes written to LastError or into ActionResult.err.errorCode. ReloadWith,
        /// StartWith and Stop return STARTING_IN_PROGRESS when another configuration is still
        /// running. StartWith compares against INTERNET_PERMANENT_DOWN to decide whether the
        /// adapter is reset after a failed start.
        /// </summary>
        private const uint STARTING_IN_PROGRESS         = 0xCF002000;
        private const uint INTERNET_PERMANENT_DOWN      = 0xCF001008;
        private const uint FILTER_DRIVER_NOT_LOADED     = 0xCF006001;
        private const uint UNEXPECTED_START_EXCEPTION   = 0xCF007001;
        private const uint UNEXPECTED_STOP_EXCEPTION    = 0xCF007002;
        private const uint INTERFACE_NOT_PRESENT        = 0xCF008000;
        private const uint RADIO_SOFTWARE_OFF           = 0xCF008001;
        private const uint RADIO_HARDWARE_OFF           = 0xCF008002;
        private const uint ADAPTER_PREPARATION_TIMEOUT  = 0xCF008003;
        private const uint BRIDGE_ON_DHCP_NETWORK       = 0xCF00B001;
        private const uint INVALID_SSID                 = 0xCF00C000;

        /// <summary>
        /// Feature numbers passed to HotspotLicense.allow in StartWith. They check, in order,
        /// whether the SSID may be renamed freely, whether a local internet provider may be shared,
        /// and whether bridged (ETHER) mode is allowed.
        /// </summary>
        private const int LicenseAllowInternetSharing   = 2;
        private const int LicenseAllowNameChanges       = 4;
        private const int LicenseAllowBridging          = 9;

        /// <summary>
        /// Special values of internetGuid read by updateProviderInterface. NoInternetGuid means
        /// there is no provider. LocalInternetGuid means the provider is chosen by a route lookup,
        /// or by the dispatch adapter when this machine is a dispatching client. Any other value is
        /// matched as an adapter GUID.
        /// </summary>
        private const string NoInternetGuid             = "none";
        private const string LocalInternetGuid          = "local";
        /// <summary>
        /// Adapter GUID looked up in the interface list when the local-internet provider is chosen
        /// while DispatchControl reports a dispatching client.
        /// </summary>
        private const string DispatchAdapterGuid        = "{00000000-0000-0000-0000-000000000000}";
        /// <summary>
        /// Destination passed to GetBestInterfaceGuidForRoute. The interface of its best route
        /// becomes the provider in local-internet mode.
        /// </summary>
        private const string RouteProbeAddress          = "203.0.113.1";
        /// <summary>
        /// Name passed to Ndisapi.OpenFilterDriver in preConfigure. If the handle cannot be opened
        /// or the driver reports it is not loaded, the start fails with FILTER_DRIVER_NOT_LOADED.
        /// </summary>
        private const string FilterDriverName           = "NDISRD";

        /// <summary>
        /// Read once by Load. When it is false, ConfiguredToRun is cleared right after the settings
        /// are loaded, so a fresh daemon start does not keep the flag from the last session.
        /// </summary>
        public static bool                      StartupResume;
        /// <summary>
        /// Created in Load. GetSettings returns its data and returns null until then, but most
        /// methods here dereference it directly, so Load must run before anything else.
        /// </summary>
        private static IxledorState          ixledorState;

        /// <summary>
        /// Used by Getminidump to find the Windows folder. A return of 0 means the call failed, and
        /// then no dump is copied.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError=true)]
        private static extern uint GetWindowsDirectory(
            System.Text.StringBuilder lpBuffer,
            uint uSize);

        /// <summary>
        /// Used by processAssociatedClients_old to check whether a client that vanished from the
        /// neighbor table still answers at its last known IP. A return of 0 with PhyAddrLen of 6
        /// counts as a reply.
        /// </summary>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        public static extern int SendARP(uint DestIP, uint SrcIP, byte[] pMacAddr, ref uint PhyAddrLen);

        /// <summary>
        /// Called twice by processAssociatedClients: first with a null buffer to learn the size in
        /// pdwSize, then with a buffer of that size.
        /// </summary>
        [DllImport("iphlpapi.dll", EntryPoint = "GetIpNetTable")]
        private static extern int GetIpNetTable(IntPtr pIpNetTable, ref int pdwSize, bool bOrder);

        /// <summary>
        /// Allocates the table itself and writes its address to table. The caller must release it
        /// with FreeMibTable, as processAssociatedClientsAlternative does right after copying the
        /// rows.
        /// </summary>
        [DllImport("iphlpapi.dll", EntryPoint = "GetIpNetTable2")]
        private static extern int GetIpNetTable2(uint family, ref IntPtr table);

        [DllImport("iphlpapi.dll", EntryPoint = "FreeMibTable")]
        private static extern void FreeMibTable(IntPtr table);

        /// <summary>
        /// The constructor only records the instance in singleton. All state and operations in this
        /// class are static, so every instance shares them.
        /// </summary>
        public IxledorNOWService()
        {
            singleton = this;
        }

        /// <summary>
        /// Set true by ReloadWith, RestartIfIdle and RetryStart just before they call StartWith,
        /// and cleared near the end of StartWith. preConfigure only tries to switch a
        /// software-disabled radio back on while it is true, so a start requested from outside
        /// fails on a switched-off radio instead.
        /// </summary>
        public static bool                      ConfigurationInitiatedFromService = false;
        /// <summary>
        /// Incremented after every failed StartWith and reset to 0 after a successful one.
        /// RetryStart compares it with MaxSuccessiveFailedAutoStarts.
        /// </summary>
        public static int                       SuccessiveFailedStarts = 0;
        /// <summary>
        /// Set by GetState when the interface list holds exactly one Wi-Fi interface.
        /// GetNamedProviderInterface then renames a Wi-Fi provider to the WIFI text, as GetState
        /// does for the list entry.
        /// </summary>
        public static bool just_one_wifi = false;
        public static string WIFI = "Wi-Fi";
        public static IxledorNOWService      singleton = null;

        /// <summary>
        /// Written only through setConnectedClientCount, so ConnectedClientCountChange fires once
        /// per actual change.
        /// </summary>
        static int                                              connectedClientCount        = 0;

        protected static readonly ILog                          log                         = LogManager.GetLogger(typeof(IxledorNOWService));
        static internal string                                  internalWifiName            = "Wifi ";

        /// <summary>
        /// StartWith and Stop wait on this mutex before their start or stop chains and release it
        /// afterwards, so two chains on different threads run one after the other.
        /// </summary>
        public static Mutex                                     hotspotConfigureMutex       = new Mutex();

        /// <summary>
        /// Set true at the end of every StartWith and Stop, whether or not they succeed. Nothing in
        /// this class resets it.
        /// </summary>
        public static bool                                      changedConfiguration        = false;

        /// <summary>
        /// While true, networkEventCallback returns at once without touching the provider or the
        /// hotspot IP.
        /// </summary>
        public static bool                                      suspending                  = false;

        /// <summary>
        /// Ticks of the end of the last StartWith, set whether or not the start succeeded.
        /// RefreshClientStates compares connection dates with it, and Stop reads it through
        /// GetLastStartTicks to report how long the hotspot ran.
        /// </summary>
        static long controlCountStartTicks = 0;

        /// <summary>
        /// daemonStartup is reset by Load. daemonLastSleepWake stays at MinValue until it is set
        /// from outside; while it does, StartWith reports 0 seconds since the last sleep-wake.
        /// </summary>
        public static DateTime                                  daemonStartup               = DateTime.Now;
        public static DateTime                                  daemonLastSleepWake         = DateTime.MinValue;

        /// <summary>
        /// Counters for hosted-network (AP) start attempts. Both are incremented in StartWith after
        /// every AP-mode attempt, and they go into the stats passed to DDBReportManager.
        /// </summary>
        public static uint                                      apStartAttemptsSinceStartup = 0;
        public static uint                                      apStartAttemptsSinceLastSleepWake = 0;

        /// <summary>
        /// Copied into each loaded client that has no access rights. Its Internet and Local flags,
        /// inverted, drive the global FirewallControl.BlockAll call in Load.
        /// </summary>
        public static ClientAccessRights                        DefaultClientAccessRights   = new ClientAccessRights();

        /// <summary>
        /// Read and written only through getIxledorStatus and setIxledorStatus, both under
        /// StatusLock. The Configuring property is derived from it.
        /// </summary>
        private static SharingStatus                            currentStatus               = SharingStatus.Disabled;
        /// <summary>
        /// Guards currentStatus and the check-then-set steps in ReloadWith, StartWith, Stop,
        /// PauseSharing and RestartIfIdle.
        /// </summary>
        public static object                                    StatusLock                  = new object();
        /// <summary>
        /// One shared result object, overwritten by every StartWith and Stop and returned by
        /// reference. A caller that keeps an earlier result sees it change on the next start or
        /// stop.
        /// </summary>
        public static ActionResult                              lastResult                  = new ActionResult();
        /// <summary>
        /// Changed only by setProviderInterface, which also decides whether
        /// ProviderInterfaceChanged is raised.
        /// </summary>
        private static InterfaceData                            providerInterface           = null;

        /// <summary>
        /// Collects recent crash dumps. From the Windows minidump folder it takes the files that
        /// match the dump pattern and were created within 14 days. It copies them into a minidump
        /// subfolder of directory, overwriting older copies, and grants the World SID write access
        /// to each copy. Errors on one file are logged and the loop moves on to the next. An error
        /// before the loop, or a zero return from GetWindowsDirectory, copies nothing.
        /// </summary>
        public static void Getminidump(string directory)
        {
            // The capacity 256 matches the uSize passed to GetWindowsDirectory below.
            StringBuilder windowsDir = new StringBuilder(256);
            try
            {
                if (GetWindowsDirectory(windowsDir, 256) != 0)
                {
                    string dir = windowsDir.ToString() + @"\minidump";
                    if (Directory.Exists(dir))
                    {
                        String[] dumpFiles = Directory.GetFiles(dir, "Ixledor.Hotspot.*-*.DMP");
                        foreach (string dumpPath in dumpFiles)
                        {
                            //only get the last 14 days
                            DateTime created = File.GetCreationTime(dumpPath);
                            // The age is measured from the file's creation time. For example, a
                            // dump created 13.9 days ago is copied, while one created 14.5 days
                            // ago gives TotalDays 14.5 and is skipped.
                            if (DateTime.Now.Subtract(created).TotalDays <= 14)
                            {
                                log.Info("get a minidump");
                                String fileName = Path.GetFileName(dumpPath);
                                // CreateDirectory does nothing when the folder already exists, so
                                // it can run once per copied file.
                                Directory.CreateDirectory(directory + @"\minidump" + @"\");
                                String destination = directory + @"\minidump" + @"\" + fileName;
                                try
                                {
                                    // The overwrite flag lets a later collection replace a copy
                                    // left by an earlier one instead of failing.
                                    File.Copy(dumpPath, destination, true);
                                    log.Info("copy minidump to miniupload");
                                    try
                                    {
                                        // The rights change runs only after a successful copy. An
                                        // UnauthorizedAccessException is ignored silently, other
                                        // errors are logged, and in both cases the copy stays in
                                        // place.
                                        FileSecurity fs = File.GetAccessControl(destination);

                                        // Get the SID for the World
                                        SecurityIdentifier everybodySid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

                                        //Add the FileSystemAccessRule to the security settings.
                                        fs.AddAccessRule(new FileSystemAccessRule(everybodySid, FileSystemRights.Write, AccessControlType.Allow));

                                        // Set the new access settings.
                                        File.SetAccessControl(destination, fs);
                                    }
                                    catch (UnauthorizedAccessException)
                                    {
                                        //ignore it
                                    }
                                    catch (Exception e)
                                    {
                                        log.Error("Failed to set FileSecurity of minidump copy", e);
                                    }
                            }
                                catch (Exception e)
                            {
                                    log.Error("Failed to copy minidump", e);
                                }
                            }
                        }

                    }
                }

            }
            catch (Exception e)
            {
                log.Error("Failed to copy sketchy data", e);
            }
        }

        /// <summary>
        /// Returns the shared state object as it is. Unlike GetState, it does not rebuild the
        /// interface list or touch the Wi-Fi naming.
        /// </summary>
        public static IxledorState GetIxledorState()
        {
            return ixledorState;
        }

        /// <summary>
        /// Runs after network changes: it recomputes the provider interface and re-checks the
        /// hotspot IP. In bridged (ETHER) mode, if sharing is enabled and the bridged adapter now
        /// sits on a DHCP network, it stops the hotspot; preConfigure refuses to start in that same
        /// case. StartWith also runs it on a new thread after each successful start.
        /// </summary>
        public static void networkEventCallback()
        {
            if (suspending)
            {
                return;
            }
            log.Debug("Handling network event");
            updateProviderInterface();
            checkHotspotIp();
            // All three conditions must hold. GetSettings must not return null here, so this path
            // needs Load to have run.
            if (getIxledorStatus() == SharingStatus.Enabled && GetSettings().currentAPMode.mode == SharingType.ETHER && Ixledor.Library.Network.Adapter.Information.IsInterfaceOnDhcpNetwork(GetSettings().currentAPGuid))
            {
                Stop();
            }
        }

        /// <summary>
        /// Applies only while the status is Enabled in AP mode and no configuration is under way.
        /// It removes every address on the hosted-network adapter except the one PickIp returns. If
        /// that address was not present, it configures the interface. For example, with two
        /// addresses where only the second matches, the first is removed and nothing is
        /// reconfigured; with no match, both are removed and ConfigureInterface runs. Any exception
        /// is logged.
        /// </summary>
        private static void checkHotspotIp()
        {
            try
            {
                log.Debug("Checking the hotspot ip");
                // Skipped while Configuring, so the check does not compete with the start or stop
                // chain, which set up the same interface.
                if (Configuring)
                {
                    return;
                }
                bool hostedNetworkRunning = false;
                if (getIxledorStatus() == SharingStatus.Enabled && GetSettings().currentAPMode.mode == SharingType.AP)
                {
                    hostedNetworkRunning = true;
                }
                log.Debug("Hosted network running: " + hostedNetworkRunning);
                if (hostedNetworkRunning)
                {
                    string guid = HotspotManager.GetCurrentApGuid();
                    string[] ips = Ixledor.Library.Network.Adapter.Information.GetIpForGuid(guid);
                    // firstIp only feeds the log line. The loop below checks every address.
                    string firstIp = null;
                    if (ips != null && ips.Length > 0)
                    {
                        firstIp = ips[0];
                    }
                    log.Debug("Interface " + guid + " has ip " + firstIp);
                    bool found = false;
                    for (int i = 0; ips != null && i < ips.Length; i++)
                    {
                        log.Debug("Interface " + guid + " has ip " + ips[i]);
                        // PickIp is called again for each address, and each call's result is
                        // compared with the address.
                        if (!IpAddressPicker.PickIp().Equals(ips[i]))
                        {
                            log.Debug("Removing ip " + ips[i]);
                            InterfaceConfigurator.RemoveInterfaceIp(ips[i]);
                        }
                        else
                        {
                            found = true;
                        }
                    }
                    if (!found)
                    {
                        log.Debug("Configuring hotspot ip " + IpAddressPicker.PickIp());
                        InterfaceConfigurator.ConfigureInterface();
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Failed to check the hotspot ip", e);
            }
        }

        /// <summary>
        /// Resolves the adapter that supplies internet from internetGuid. "none" gives no provider.
        /// "local" takes the dispatch adapter when dispatching, otherwise the adapter of the best
        /// route to the probe address. Any other value is looked up by GUID in a freshly built
        /// interface list. If nothing matches, the provider becomes null, except in the dispatching
        /// case, where the old provider is left as it is. Any exception also sets null.
        /// </summary>
        private static void updateProviderInterface()
        {
            try
            {
                if (ixledorState.data.internetGuid.Equals(NoInternetGuid))
                {
                    setProviderInterface(null);
                }
                else if (ixledorState.data.internetGuid.Equals(LocalInternetGuid))
                {
                    if (DispatchControl.IsDispatchingClient())
                    {
                        // The loop stops at the first match. If no interface has the dispatch
                        // GUID, setProviderInterface is never called, and the previous provider
                        // and its events stay unchanged.
                        foreach (InterfaceData i in InterfaceReporter.BuildInterfaceList())
                        {
                            if (Comparators.CompareGuidStrings(i.Guid, DispatchAdapterGuid))
                            {
                                setProviderInterface(i);
                                break;
                            }
                        }
                    }
                    else
                    {
                        string guid = Ixledor.Library.Network.Adapter.Information.GetBestInterfaceGuidForRoute(RouteProbeAddress);
                        if (guid == null)
                        {
                            setProviderInterface(null);
                        }
                        else
                        {
                            bool found = false;
                            // There is no break here, so when several list entries match,
                            // setProviderInterface runs for each and the last match wins. Each
                            // call also raises HasInternetChange.
                            foreach (InterfaceData i in InterfaceReporter.BuildInterfaceList())
                            {
                                if (Comparators.CompareGuidStrings(i.Guid, guid))
                                {
                                    setProviderInterface(i);
                                    found = true;
                                }
                            }
                            if (!found)
                            {
                                setProviderInterface(null);
                            }
                        }
                    }
                }
                else
                {
                    bool found = false;
                    foreach (InterfaceData i in InterfaceReporter.BuildInterfaceList())
                    {
                        if (Comparators.CompareGuidStrings(i.Guid, ixledorState.data.internetGuid))
                        {
                            setProviderInterface(i);
                            found = true;
                        }
                    }
                    if (!found)
                    {
                        setProviderInterface(null);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Failed to update the provider interface", e);
                setProviderInterface(null);
            }
            log.Debug("Provider interface: " + ProviderInterface);
        }

        /// <summary>
        /// Builds the daemon state at start-up. In order, it creates a fresh state, loads the
        /// vendor table, loads settings, clears ConfiguredToRun unless resuming, drops removed
        /// clients, resets the firewall blocks, fills missing settings, normalises client dates and
        /// marks every client disconnected. Last, it starts MaintenanceScheduler. Failures in the
        /// inner blocks are logged and the later steps still run. An exception from the first steps
        /// skips the rest, including the scheduler start.
        /// </summary>
        public static void Load()
        {
            try
            {
                daemonStartup = DateTime.Now;
                ixledorState = new IxledorState();
                Vendors.Vendors.getSingleton().LoadFromOui();
                SettingsPersistence.LoadSettings();
                if (!StartupResume)
                {
                    ixledorState.data.ConfiguredToRun = false;
                }
                removeClientOrphans();
                try
                {
                    try
                    {
                        // The block list is cleared first, so blocks from an earlier run do not
                        // survive. Then BlockAll applies only the default rights.
                        // RefreshClientStates re-applies each client's own block when that client
                        // is seen connecting again.
                        FirewallControl.ClearBlockList();
                        foreach (IxledorNOWClientData i in ClientServices.GetClientList())
                        {
                            if (i.accessRights == null)
                            {
                                i.accessRights = new ClientAccessRights(DefaultClientAccessRights);
                            }
                            // The vendor name is refreshed on every load. The icon is replaced
                            // only when the user has not chosen one.
                            i.vendor = Vendors.Vendors.getSingleton().GetVendorName(i.MacString);
                            if (!i.userSetIcon)
                            {
                                i.icon = Vendors.Vendors.getSingleton().GetIconName(i.MacString, i.vci);
                            }
                        }
                        FirewallControl.BlockAll(!DefaultClientAccessRights.Internet, !DefaultClientAccessRights.Local);
                    }
                    catch (Exception e)
                    {
                        log.Error("Failed to restore client access rights", e);
                    }
                    // A null or empty SSID falls back to the built-in default name, so a start
                    // never sees an empty SSID from stored settings.
                    if (ixledorState.data.ssid == null || ixledorState.data.ssid == string.Empty)
                    {
                        ixledorState.data.ssid = "Ixledor-Hotspot";
                    }
                    // Sets a minimum of 10. A stored 5 becomes 10, while 25 stays 25. StartWith
                    // copies maxClients from its options without this check.
                    if (ixledorState.data.maxClients < 10)
                    {
                        ixledorState.data.maxClients = 10;
                    }
                    foreach (IxledorNOWClientData i in ClientServices.GetClientList())
                    {
                        DateTime now = DateTime.Now;
                        // Dates before the year 2000 count as unset and become the load time. A
                        // first-seen date later than the connection date is then pulled back to
                        // it, so datefirstseen never comes after dateconnected.
                        if (i.dateconnected.CompareTo(new DateTime(2000, 1, 1)) < 0)
                        {
                            i.dateconnected = now;
                        }
                        if (i.datefirstseen.CompareTo(i.dateconnected) > 0)
                        {
                            i.datefirstseen = i.dateconnected;
                        }
                        // Every client starts disconnected after a load. The next
                        // RefreshClientStates treats any client it finds as a new connection,
                        // counting it, stamping its date and applying its firewall block.
                        i.state = ClientState.Disconnected;
                    }
                }
                catch (Exception e)
                {
                    log.Error("Failed to load the hotspot state", e);
                }
                MaintenanceScheduler.Start();
            }
            catch (Exception e)
            {
                log.Error("Failed to load the hotspot state", e);
            }
        }

        /// <summary>
        /// Reads the real system state for SyncSharingStatus. While configuring or paused, it
        /// returns the stored status unchanged. Otherwise no NAT means Disabled. AP mode is
        /// Disabled when the hosted network is idle and Enabled when it is active; other states
        /// fall through to Disabled. Ad-hoc mode depends on the hotspot connection. ETHER mode
        /// depends on the adapter holding the picked IP. Each Enabled result also moves the
        /// adapter's network to the Private category. An exception gives Disabled.
        /// </summary>
        private static SharingStatus detectSharingStatus()
        {
            WlanClient client = null;
            try
            {
                // The lock covers only this first check. The NAT and adapter queries below run
                // without it, so the status can change while they run.
                using (new SmartLock("detectSharingStatus", StatusLock))
                {
                    if (Configuring || getIxledorStatus() == SharingStatus.Paused)
                    {
                        return getIxledorStatus();
                    }
                }
                if (!NatControl.IsNatting())
                {
                    if (getIxledorStatus() != SharingStatus.Disabled)
                    {
                        log.Error("Sharing is not running although the status says otherwise");
                    }
                    return SharingStatus.Disabled;
                }
                // Each "although the status says otherwise" log below marks a mismatch where the
                // stored status is not Disabled but the system shows no sharing. The return value
                // fixes that once applySharingStatus stores it.
                if (GetSettings().currentAPMode.mode == SharingType.AP)
                {
                    WlanHostedNetworkStatusHeader status = HostedNetworkControl.QueryHostedNetworkStatus();
                    WlanHostedNetworkState state = status.HostedNetworkState;
                    if (state.Equals(WlanHostedNetworkState.wlan_hosted_network_idle))
                    {
                        if (getIxledorStatus() != SharingStatus.Disabled)
                        {
                            log.Error("The hosted network is idle although the status says otherwise");
                        }
                        return SharingStatus.Disabled;
                    }
                    if (state.Equals(WlanHostedNetworkState.wlan_hosted_network_active))
                    {
                        SetNetworkCategoryPrivate(status.IPDeviceID.ToString());
                        return SharingStatus.Enabled;
                    }
                    log.Debug("Hosted network state: " + state.ToString());
                }
                else if (GetSettings().currentAPMode.mode == SharingType.ADHOC)
                {
                    client = new WlanClient();
                    string guid = GetSettings().currentAPGuid;
                    // A malformed currentAPGuid makes the Guid constructor throw. The outer catch
                    // then returns Disabled.
                    WlanClient.WlanInterface wlanInterface = client.Interface(new Guid(guid));
                    try
                    {
                        if (!HotspotManager.IsConnectedToHotspot(wlanInterface))
                        {
                            if (getIxledorStatus() != SharingStatus.Disabled)
                            {
                                log.Error("The ad-hoc network is down although the status says otherwise");
                            }
                            return SharingStatus.Disabled;
                        }
                    }
                    catch (Exception e)
                    {
                        // If checking the connection throws, the error is logged and the ad-hoc
                        // hotspot still counts as Enabled.
                        log.Error("Failed to check the ad-hoc network", e);
                    }
                    SetNetworkCategoryPrivate(guid);
                    return SharingStatus.Enabled;
                }
                else if (GetSettings().currentAPMode.mode == SharingType.ETHER)
                {
                    foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if (Comparators.CompareGuidStrings(n.Id, GetSettings().currentAPGuid))
                        {
                            if (n.OperationalStatus == OperationalStatus.Down)
                            {
                                // A bridged adapter that is down counts as Enabled, with no
                                // address check and no category change.
                                return SharingStatus.Enabled;
                            }
                            string[] ips = Ixledor.Library.Network.Adapter.Information.GetIpForGuid(n.Id);
                            if (ips.Length == 0)
                            {
                                return SharingStatus.Disabled;
                            }
                            // The adapter must hold exactly the address PickIp returns. For
                            // example, if it has two addresses and neither matches, the result is
                            // Disabled.
                            bool found = false;
                            foreach (string ip in ips)
                            {
                                if (ip.Equals(IpAddressPicker.PickIp()))
                                {
                                    found = true;
                                }
                            }
                            if (!found)
                            {
                                if (getIxledorStatus() != SharingStatus.Disabled)
                                {
                                    log.Error("The bridged adapter lost the hotspot ip although the status says otherwise");
                                }
                                return SharingStatus.Disabled;
                            }
                            SetNetworkCategoryPrivate(n.Id);
                            return SharingStatus.Enabled;
                        }
                    }
                }
                if (getIxledorStatus() != SharingStatus.Disabled)
                {
                    log.Error("The hotspot is down although the status says otherwise");
                }
                return SharingStatus.Disabled;
            }
            catch (Exception e)
            {
                log.Error("Failed to detect the sharing status", e);
                return SharingStatus.Disabled;
            }
            finally
            {
                // The WlanClient is created only in the ad-hoc branch. The catch keeps any error
                // from Dispose out of the result, and client ends up null either way.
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
        }

        /// <summary>
        /// setProviderInterface raises this synchronously on every call, even when the provider did
        /// not change. It passes false when there is no provider.
        /// </summary>
        public delegate void HasInternetChangeHandler(bool hasInternet);
        public static event HasInternetChangeHandler HasInternetChange;

        /// <summary>
        /// setConnectedClientCount raises this synchronously, only when the count actually changes.
        /// </summary>
        public delegate void ConnectedClientCountHandler(int connectedClients);
        public static event ConnectedClientCountHandler ConnectedClientCountChange;

        public static int ConnectedClientCount
        {
            get
            {
                return connectedClientCount;
            }
        }

        /// <summary>
        /// Comparing with the stored count first keeps ConnectedClientCountChange from firing on
        /// every refresh pass.
        /// </summary>
        private static void setConnectedClientCount(int a)
        {
            if (a != connectedClientCount)
            {
                connectedClientCount    = a;
                if (ConnectedClientCountChange != null) ConnectedClientCountChange(connectedClientCount);
            }
        }

        /// <summary>
        /// Updates the connection state of every client in one pass. First, each client's tmpState
        /// is set to Disconnected, except Removed clients, which keep Removed. Then the routine for
        /// the current mode marks the clients it finds as Connected and adds unknown ones. Last,
        /// each client's tmpState is compared with its state to record connects and disconnects,
        /// and the new state is stored. changed is only ever ORed with true, so the caller must set
        /// it to false beforehand.
        /// </summary>
        internal static void RefreshClientStates(ref Boolean changed)
        {
            DateTime now = DateTime.Now;
            
            // mark everyone as disconnected
            foreach(IxledorNOWClientData i in ClientServices.GetClientList())
            {
                i.tmpState  = i.state;
                if (i.tmpState!=ClientState.Removed)
                    i.tmpState = ClientState.Disconnected;
            }

            // associate from the userspace
            if (ixledorState.data.currentAPMode.mode == SharingType.AP)
            {
                // AP mode reads the hosted-network peer list. Ad-hoc and ETHER modes share the
                // neighbor-table path, which also probes clients that seem to have left.
                processAssociatedClientsWifi();
            }
            else if (ixledorState.data.currentAPMode.mode == SharingType.ADHOC)
            {
                processAssociatedClients_old();
            }
            else if (ixledorState.data.currentAPMode.mode == SharingType.ETHER)
            {
                processAssociatedClients_old();
            }

            // count only those connected clients as connected
            int clients = 0;
            foreach (IxledorNOWClientData i in ClientServices.GetClientList())
            {
                // A new connection. The stored dateconnected is checked against the last start
                // before it is overwritten with now. Then totalConnections goes up by one,
                // datefirstseen is filled if it was never set, and the client's own firewall block
                // is applied.
                if (i.tmpState == ClientState.Connected && i.state != ClientState.Connected)
                {
                    String vendor = i.vendor;

                    if (string.IsNullOrEmpty(vendor))
                        vendor = "?";

                    DateTime dateConnected = i.dateconnected;
                    // The event fires when the connection date stored from the previous session is
                    // earlier than the end of the most recent StartWith.
                    if (dateConnected.Ticks - controlCountStartTicks < 0)
                    {
                        EventTracker.TrackEvent("ClientServices", "DateConnectedToTheFuture", vendor);
                    }
                    log.Debug("client " + i.hostname + " has connected");
                    i.dateconnected = now;
                    i.totalConnections++;

                    if (i.datefirstseen.Ticks == 0)
                    {
                        i.datefirstseen = now;
                    }

                    FirewallControl.BlockClient(i.MacString, !i.accessRights.Internet, !i.accessRights.Local);
                }
                else if (i.tmpState != ClientState.Connected && i.state == ClientState.Connected)
                {
                    // Only positive spans are added, so a clock set back never lowers
                    // secondsConnected. Convert.ToUInt64 rounds the seconds, so for example a
                    // 10:00 connection noticed gone at 10:05 adds 300.
                    if (now.CompareTo(i.dateconnected) > 0)
                        i.secondsConnected += Convert.ToUInt64(now.Subtract(i.dateconnected).TotalSeconds);

                    log.Debug("client "+i.hostname + " has disconnected");

                    FirewallControl.ClearBlockListOf(i.MacString);
                }
                // The comparison runs before state is overwritten. This is the only place the
                // caller learns that any client changed.
                changed |= i.state != i.tmpState;
                i.state = i.tmpState;

                // unset cached data for disconnected clients
                if (i.state != ClientState.Connected)
                {
                    // The IP of a disconnected client is dropped. processAssociatedClients_old
                    // only probes clients still in Connected state, so it never needs this cleared
                    // address.
                    if (i.IP != null)
                    {
                        i.IP = null;
                    }
                }
                else
                    clients++;
            }
            setConnectedClientCount(clients);
        }

        /// <summary>
        /// Finds clients in the IPv4 neighbor table from GetIpNetTable2. A row counts when it is on
        /// the hotspot adapter, has a 6-byte hardware address in Reachable or Permanent state, has
        /// a MAC that is neither all zeros nor broadcast, and has an address sharing its first
        /// three octets with the hotspot IP. Known MACs get tmpState Connected. Unknown MACs become
        /// new clients with state Disconnected and tmpState Connected, so RefreshClientStates
        /// records them as new connections.
        /// </summary>
        private static void processAssociatedClientsAlternative()
        {
            try
            {
                string guid = HotspotManager.GetCurrentApGuid();
                // The loop only returns when the matching adapter is down. An adapter that is
                // missing from the list, or that is up, goes on to the index lookup.
                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if(Comparators.CompareGuidStrings(n.Id, guid))
                    {
                        if (n.OperationalStatus == OperationalStatus.Down)
                        {
                            return;
                        }
                    }
                }
                int adapterIndex = Ixledor.Library.Network.Adapter.Information.getIndexForGuid(guid);
                if (adapterIndex < 0)
                {
                    log.Debug("There is no interface with instance id " + IpAddressPicker.PickIp());
                    return; // cant do much without a valid static interface
                }

                System.IntPtr tablePtr = System.IntPtr.Zero;
                // Any non-zero return is logged and ends the pass. The clients then keep the
                // Disconnected tmpState set by RefreshClientStates.
                int ret = GetIpNetTable2(2, ref tablePtr);
                if (ret != 0)
                {
                    log.Debug("GetIpNetTable failure with code " + ret);
                    return;
                }
                // The count is read from the start of the table, and the rows begin 8 bytes
                // further on. Row i is read at that start plus i times SizeOf(IpNetRow2).
                long numEntries = System.Runtime.InteropServices.Marshal.ReadInt64(tablePtr);
                System.IntPtr rowPtr = new System.IntPtr(tablePtr.ToInt64() + System.Runtime.InteropServices.Marshal.SizeOf(typeof(long)));
                IpNetRow2[] Table = new IpNetRow2[numEntries];
                for (int i = 0; i < numEntries; ++i)
                    Table[i] = (IpNetRow2)System.Runtime.InteropServices.Marshal.PtrToStructure(new System.IntPtr(rowPtr.ToInt64() + (i * System.Runtime.InteropServices.Marshal.SizeOf(typeof(IpNetRow2)))), typeof(IpNetRow2));
                // The rows are copied, so the table the API allocated is freed here.
                FreeMibTable(tablePtr);
                for (int i = 0; i < numEntries; i++)
                {
                    try
                    {
                        // Rows from other adapters are skipped, so neighbors on the
                        // internet-facing side never become clients.
                        if (Table[i].InterfaceIndex != adapterIndex)
                            continue;

                        if (Table[i].PhysicalAddressLength != 6)
                            continue;

                        if (Table[i].NeighborState != NlNeighborState.Reachable && Table[i].NeighborState != NlNeighborState.Permanent)
                            continue;
                        IPAddress mibIpv4FromMibIPNet = null;
                        try
                        {
                            // The address is built from the stored 32-bit value. A failure skips
                            // only this row.
                            mibIpv4FromMibIPNet = new IPAddress(Table[i].Ipv4Address);
                        }
                        catch (Exception)
                        {
                            continue;
                        }

                        // Only the first 6 of the 32 bytes in PhysicalAddress are copied. The
                        // length check above has already limited rows to 6-byte addresses.
                        Byte[] macBytes = new Byte[6];
                        macBytes[0] = Table[i].PhysicalAddress[0];
                        macBytes[1] = Table[i].PhysicalAddress[1];
                        macBytes[2] = Table[i].PhysicalAddress[2];
                        macBytes[3] = Table[i].PhysicalAddress[3];
                        macBytes[4] = Table[i].PhysicalAddress[4];
                        macBytes[5] = Table[i].PhysicalAddress[5];

                        Inssider.MacAddress macAddr = new Inssider.MacAddress(macBytes);
                        // Clients added here store this lower-case form, so later passes match
                        // them by exact string comparison.
                        string strMac = macAddr.ToString().ToLower();
                        // skip zero mac and broadcast mac
                        if (strMac.Equals("00:00:00:00:00:00") || strMac.Equals("ff:ff:ff:ff:ff:ff"))
                            continue;

                        // Both addresses are cut at their last dot before being compared. For
                        // example, a.b.c.23 and a.b.c.1 both become a.b.c and match. A neighbor on
                        // any other third octet is ignored.
                        string classMaskedIP = mibIpv4FromMibIPNet.ToString();
                        classMaskedIP = classMaskedIP.Substring(0, classMaskedIP.LastIndexOf('.'));

                        string hotspotIPFirstThreeBytes = IpAddressPicker.PickIp();
                        hotspotIPFirstThreeBytes = hotspotIPFirstThreeBytes.Substring(0, hotspotIPFirstThreeBytes.LastIndexOf('.'));

                        if (classMaskedIP.Equals(hotspotIPFirstThreeBytes))
                        {
                            bool found = false;

                            // The first client with the same MAC is marked. The search stops
                            // there, so any duplicate entry keeps Disconnected.
                            foreach (IxledorNOWClientData c in ClientServices.GetClientList())
                            {
                                if (c.MacString.Equals(strMac))
                                {
                                    c.tmpState = ClientState.Connected;
                                    found = true;
                                    break;
                                }
                            }
                            if (!found)
                            {
                                // A new client starts as Disconnected with tmpState Connected.
                                // RefreshClientStates then sees a change and records its first
                                // connection, with a date, a count of 1 and a firewall block.
                                IxledorNOWClientData newClient                   = new IxledorNOWClientData();
                                newClient.MacString                                 = strMac;
                                newClient.vendor                                    = Vendors.Vendors.getSingleton().GetVendorName(newClient.MacString);
                                // only set the icon if the user hasnt set one before
                                if (!newClient.userSetIcon)
                                {
                                    newClient.icon                                  = Vendors.Vendors.getSingleton().GetIconName(newClient.MacString, newClient.vci);
                                }
                                newClient.state                                     = ClientState.Disconnected;
                                newClient.tmpState                                  = ClientState.Connected;
                                newClient.displayName                               = string.Empty;
                                newClient.secondsConnected                          = 0;
                                newClient.receivedSignalStrength                    = 0;
                                ClientServices.GetClientList().Add(newClient);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("Failed to add client", e);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Failed to process associated clients", e);
            }
        }

        /// <summary>
        /// Same client discovery as processAssociatedClientsAlternative, using the older
        /// GetIpNetTable call. The size is probed first with a null buffer, then a buffer of that
        /// size is allocated and filled. No data returns with no clients. Any other unexpected code
        /// throws Win32Exception, which the outer catch logs. The buffer is freed in the finally
        /// block whatever happens while reading it.
        /// </summary>
        private static void processAssociatedClients()
        {
            try
            {
                string guid = HotspotManager.GetCurrentApGuid();
                foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (Comparators.CompareGuidStrings(n.Id, guid))
                    {
                        if (n.OperationalStatus == OperationalStatus.Down)
                        {
                            return;
                        }
                    }
                }
                int adapterIndex = Ixledor.Library.Network.Adapter.Information.getIndexForGuid(guid);
                if (adapterIndex < 0)
                {
                    log.Debug("There is no interface with instance id " + IpAddressPicker.PickIp());
                    return; // cant do much without a valid static interface
                }

                int size = 0;
                int ret = GetIpNetTable(System.IntPtr.Zero, ref size, false);
                if (ret == 232) // ERROR_NO_DATA
                {
                    return;
                }
                if (ret != 122 && ret != 234) // ERROR_INSUFFICIENT_BUFFER, ERROR_MORE_DATA
                {
                    throw new Win32Exception(ret);
                }

                System.IntPtr TablePtr = System.IntPtr.Zero;
                try
                {
                    try
                    {
                        TablePtr = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(size);
                        ret = GetIpNetTable(TablePtr, ref size, false);
                        if (ret != 0)
                        {
                            throw new Win32Exception(ret);
                        }

                        // The first 4 bytes hold the entry count, and the rows start right after
                        // them. Row i is read at that offset plus i times SizeOf(IpNetRow).
                        int dwEntries = System.Runtime.InteropServices.Marshal.ReadInt32(TablePtr);

                        IntPtr rowPointer = new IntPtr(TablePtr.ToInt64() + System.Runtime.InteropServices.Marshal.SizeOf(typeof(int)));
                        IpNetRow[] Table = new IpNetRow[dwEntries];

                        for (int i = 0; i < dwEntries; i++)
                        {
                            Table[i] = (IpNetRow)System.Runtime.InteropServices.Marshal.PtrToStructure(new System.IntPtr(rowPointer.ToInt64() + (i * System.Runtime.InteropServices.Marshal.SizeOf(typeof(IpNetRow)))), typeof(IpNetRow));
                        }

                        for (int i = 0; i < dwEntries; i++)
                        {
                            try
                            {
                                if (Table[i].InterfaceIndex != adapterIndex)
                                    continue;

                                // Rows with fewer than 6 address bytes are skipped. Longer ones
                                // are used with only their first 6 bytes.
                                if (Table[i].PhysicalAddressLength < 6)
                                    continue;

                                // Only rows whose NeighborType is 3 or 4 are used. Every other
                                // type is skipped.
                                if (Table[i].NeighborType != 3 && Table[i].NeighborType != 4)
                                    continue;

                                IPAddress mibIpv4FromMibIPNet = null;
                                try
                                {
                                    mibIpv4FromMibIPNet = new IPAddress(Table[i].Ipv4Address);
                                }
                                catch (Exception) {
                                    continue;
                                }

                                Byte[] macBytes = new Byte[6];
                                macBytes[0] = Table[i].MacByte0;
                                macBytes[1] = Table[i].MacByte1;
                                macBytes[2] = Table[i].MacByte2;
                                macBytes[3] = Table[i].MacByte3;
                                macBytes[4] = Table[i].MacByte4;
                                macBytes[5] = Table[i].MacByte5;

                                Inssider.MacAddress macAddr = new Inssider.MacAddress(macBytes);
                                string strMac = macAddr.ToString().ToLower();
                                // skip zero mac and broadcast mac
                                if (strMac.Equals("00:00:00:00:00:00") || strMac.Equals("ff:ff:ff:ff:ff:ff"))
                                    continue;

                                string classMaskedIP = mibIpv4FromMibIPNet.ToString();
                                classMaskedIP = classMaskedIP.Substring(0, classMaskedIP.LastIndexOf('.'));

                                string hotspotIPFirstThreeBytes = IpAddressPicker.PickIp();
                                hotspotIPFirstThreeBytes = hotspotIPFirstThreeBytes.Substring(0, hotspotIPFirstThreeBytes.LastIndexOf('.'));

                                // As in the alternative path, a neighbor matches only when its
                                // address shares the first three octets of the hotspot IP.
                                if (classMaskedIP.Equals(hotspotIPFirstThreeBytes))
                                {
                                    bool found = false;

                                    foreach (IxledorNOWClientData c in ClientServices.GetClientList())
                                    {
                                        if (c.MacString.Equals(strMac))
                                        {
                                            c.tmpState = ClientState.Connected;
                                            found      = true;
                                            break;
                                        }
                                    }
                                    if (!found)
                                    {
                                        IxledorNOWClientData newClient = new IxledorNOWClientData();
                                        newClient.MacString = strMac;
                                        newClient.vendor = Vendors.Vendors.getSingleton().GetVendorName(newClient.MacString);
                                        // only set the icon if the user hasnt set one before
                                        if (!newClient.userSetIcon)
                                        {
                                            newClient.icon = Vendors.Vendors.getSingleton().GetIconName(newClient.MacString, newClient.vci);
                                        }
                                        newClient.state = ClientState.Disconnected;
                                        newClient.tmpState = ClientState.Connected;
                                        newClient.displayName = string.Empty;
                                        newClient.secondsConnected = 0;
                                        newClient.receivedSignalStrength = 0;
                                        ClientServices.GetClientList().Add(newClient);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                log.Error("Failed to add client", e);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("Failed to read the ip net table", e);
                    }
                }
                finally
                {
                    // The buffer from AllocCoTaskMem is released here, including after a
                    // Win32Exception from the second call.
                    if (TablePtr != System.IntPtr.Zero)
                    {
                        System.Runtime.InteropServices.Marshal.FreeCoTaskMem(TablePtr);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Failed to process associated clients", e);
            }
        }

        /// <summary>
        /// Picks the neighbor-table reader by OS.IsVista: GetIpNetTable2 when true, GetIpNetTable
        /// otherwise. Then, for each client that was connected but was not found in this pass, it
        /// sends an ARP request from the hotspot IP to the client's last IP. A 6-byte reply keeps
        /// the client connected. Last, it sends a one-byte UDP datagram to every client still
        /// marked connected that has an IP. Both steps share one try, so an exception ends the loop
        /// for the remaining clients.
        /// </summary>
        private static void processAssociatedClients_old()
        {
            if (OS.IsVista())
            {
                processAssociatedClientsAlternative();
            }
            else
            {
                processAssociatedClients();
            }

            try
            {
                byte[] probe = new byte[1]; // send to a totally arbitrary port (9), for which there probably isn't a machine

                UdpClient udp = new UdpClient();
                foreach (IxledorNOWClientData i in ClientServices.GetClientList())
                {

                    // Only clients that were connected before this pass and are now marked
                    // Disconnected are probed. New or already disconnected clients are left as the
                    // table left them.
                    if (i.state == ClientState.Connected && i.tmpState == ClientState.Disconnected)
                    {
                        // check to see if we can connect to the last known IP Address and get an ARP to that client,
                        // if it responds, set the state to connected
                        log.Debug("checking if this client is really disconnected: " + i.IP);
                        Byte[] macAddrBytes             = new Byte[6];
                        uint macAddrLen                 = (uint)macAddrBytes.Length;

                        if (SendARP(IpFunctions.IpStringToUlong(i.IP), IpFunctions.IpStringToUlong(IpAddressPicker.PickIp()), macAddrBytes, ref macAddrLen) == 0)
                        {
                            // SendARP writes the number of address bytes it returned into
                            // macAddrLen. Only exactly 6 counts as a live client; any other length
                            // is only logged.
                            if (macAddrLen == 6)
                            {
                                log.Debug("client is actually still connected: " + i.IP);
                                i.tmpState               = ClientState.Connected;
                            }
                            else
                            {
                                log.Debug("SendARP had family error code = " + macAddrLen + " for ip = " + i.IP);
                            }
                        }
                    }
                    if (i.tmpState == ClientState.Connected && !string.IsNullOrEmpty(i.IP))
                    {
                        // The datagram goes to every client that is connected with a known IP, not
                        // only to those just probed. Nothing here reads a reply.
                        udp.Send(probe, probe.Length, i.IP, 9);
                    }
                }
                // Close is only reached when the loop finishes. After an exception, the catch logs
                // the error without closing the client.
                udp.Close();
            }
            catch (Exception e)
            {
                log.Error("Failed to process associated clients", e);
            }
        }

        /// <summary>
        /// AP mode: each peer of the hosted network is marked Connected by MAC string, with no
        /// address or subnet check. Unknown peers are added as new clients with state Disconnected
        /// and tmpState Connected, like in the neighbor-table paths, so RefreshClientStates counts
        /// them as new connections. Any exception is logged, and the peers not yet processed stay
        /// Disconnected for this pass.
        /// </summary>
        private static void processAssociatedClientsWifi()
        {
            try
            {
                HostedNetworkControl.QueryHostedNetworkStatus();
                List<WlanHostedNetworkPeerState> allNewPeers = HostedNetworkControl.GetHostedNetworkPeers();
                
                foreach (WlanHostedNetworkPeerState p in allNewPeers)
                {

                    bool weHaveThisClient = false;
                    string peerMacString = WlanClient.GetStringForMAC(p.PeerMacAddress);
                    
                    foreach(IxledorNOWClientData c in ClientServices.GetClientList())
                    {
                        if (c.MacString.Equals(peerMacString))
                        {
                            c.tmpState            = ClientState.Connected;
                            weHaveThisClient      = true;
                            break;
                        }
                    }

                    if (!weHaveThisClient)
                    {
                        IxledorNOWClientData newClient = new IxledorNOWClientData();
                        newClient.MacString          = peerMacString;
                        newClient.vendor = Vendors.Vendors.getSingleton().GetVendorName(newClient.MacString);
                        // only set the icon if the user hasnt set one before
                        if (!newClient.userSetIcon)
                        {
                            newClient.icon = Vendors.Vendors.getSingleton().GetIconName(newClient.MacString, newClient.vci);
                        }
                        newClient.state              = ClientState.Disconnected;
                        newClient.tmpState           = ClientState.Connected;
                        newClient.displayName        = string.Empty;
                        newClient.secondsConnected   = 0;
                        ClientServices.GetClientList().Add(newClient);
                    } 
                }
            }
            catch (Exception e)
            {
                log.Error("Failed to process wifi associated clients", e);
            }
        }

        /// <summary>
        /// Copies nine fields from the requested settings into the live state. Every other field of
        /// ixledorState.data keeps its value. maxClients is copied without the minimum of 10 that
        /// Load applies.
        /// </summary>
        private static void currentSettingsChanged(HotspotSettings dataStruct)
        {
            ixledorState.data.currentAPGuid      = dataStruct.currentAPGuid;
            ixledorState.data.currentAPMode      = dataStruct.currentAPMode;
            ixledorState.data.internet           = dataStruct.internet;
            ixledorState.data.internetGuid       = dataStruct.internetGuid;
            ixledorState.data.maxClients         = dataStruct.maxClients;
            ixledorState.data.password           = dataStruct.password;
            ixledorState.data.ssid               = dataStruct.ssid;
            ixledorState.data.autoOffTimeout     = dataStruct.autoOffTimeout;
            ixledorState.data.ConfiguredToRun    = dataStruct.ConfiguredToRun;
        }

        /// <summary>
        /// Finds the connections on the given adapter whose network is connected and in the Public
        /// category, and switches them to Private. Networks already Private or in another category
        /// are left alone. Any exception, including from COM, is ignored silently, so a failure
        /// leaves the category as it was.
        /// </summary>
        internal static void SetNetworkCategoryPrivate(string guid)
        {
            try
            {
                NetworkListManager mgr = new NetworkListManagerClass();
                foreach (INetworkConnection conn in mgr.GetNetworkConnections())
                {
                    if (Comparators.CompareGuidStrings(conn.GetAdapterId().ToString(), guid) && conn.GetNetwork().IsConnected
                        && conn.GetNetwork().GetCategory() == NLM_NETWORK_CATEGORY.NLM_NETWORK_CATEGORY_PUBLIC)
                    {
                        log.Debug("CONNECTION IN PUBLIC FIREWALL PROFILE " + conn.GetNetwork().GetCategory().ToString());
                        conn.GetNetwork().SetCategory(NLM_NETWORK_CATEGORY.NLM_NETWORK_CATEGORY_PRIVATE);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// For each client still connected, adds the seconds since dateconnected to
        /// secondsConnected, then persists all settings. Clients whose dateconnected is not earlier
        /// than now get nothing added. Errors are logged.
        /// </summary>
        public static void SaveClientData()
        {
            try
            {
                DateTime now = DateTime.Now;
                foreach (IxledorNOWClientData i in ClientServices.GetClientList())
                {
                    if (i.state == ClientState.Connected && now.CompareTo(i.dateconnected) > 0)
                    {
                        i.secondsConnected += Convert.ToUInt64(now.Subtract(i.dateconnected).TotalSeconds);
                    }
                }
                SettingsPersistence.SaveSettings();
            }
            catch (Exception e)
            {
                log.Error("Failed to save the client data", e);
            }

        }

        /// <summary>
        /// Removed clients are deleted while iterating over a copy made by ToArray, so removing
        /// from the live list does not break the loop. shrinkClientList runs even when the removal
        /// throws.
        /// </summary>
        static void removeClientOrphans()
        {
            try
            {
                foreach (IxledorNOWClientData i in ClientServices.GetClientList().ToArray())
                {
                    if (i.state == ClientState.Removed)
                        ClientServices.GetClientList().Remove(i);
                }
            }
            catch (Exception e)
            {
                log.Error("Failed to remove orphaned client data.", e);
            }
            ClientServices.shrinkClientList();
        }

        /// <summary>
        /// Restarts sharing with new settings. Under StatusLock it sets Restarting, or returns
        /// STARTING_IN_PROGRESS if a configuration is already running. The lock is then released
        /// and Stop runs, then StartWith. Restarting lets both pass their Configuring checks, keeps
        /// Stop from setting Stopping or Disabled, and keeps StartWith from setting Starting, so
        /// the status goes straight from Restarting to the start's final result.
        /// </summary>
        public static ActionResult ReloadWith(HotspotSettings options)
        {
            using (new SmartLock("ReloadWith", StatusLock))
            {
                if (!Configuring)
                {
                    setIxledorStatus(SharingStatus.Restarting);
                }
                else
                {
                    ActionResult result             = new ActionResult();
                    result.res                      = false;
                    result.err.errorCode            = STARTING_IN_PROGRESS;
                    result.err.errorText            = "Ixledor is currently being configured!";
                    return result;
                }
            }
            Stop();
            ConfigurationInitiatedFromService       = true;
            ActionResult startResult                = StartWith(options);
            EventTracker.TrackEvent("HandlerEvent", "DaemonWithHandler", options.currentAPMode.mode.ToString() + "-" + options.currentAPMode.enc.ToString());
            return startResult;
        }

        /// <summary>
        /// Starts sharing with the given settings. It is refused while another configuration runs,
        /// unless this start belongs to a restart. A hotspot already Enabled is sent through
        /// ReloadWith, which stops it first. Under the mutex it copies the options into the live
        /// state, checks the license, saves settings and runs preConfigure, then the start chain. A
        /// failed step runs the stop-side calls for the steps already done. The outcome is stored
        /// in lastResult, then the status, counters and telemetry are updated.
        /// </summary>
        public static ActionResult StartWith(HotspotSettings options)
        {
            using (new SmartLock("StartWith", StatusLock))
            {
                if (Configuring && getIxledorStatus() != SharingStatus.Restarting)
                {
                    ActionResult result             = new ActionResult();
                    result.res                      = false;
                    result.err.errorCode            = STARTING_IN_PROGRESS;
                    result.err.errorText            = "Ixledor is currently being configured!";
                    return result;
                }
            }

            SharingStatus sharingStatus;
            using (new SmartLock("StartWith.status", StatusLock))
                sharingStatus = getIxledorStatus();
            // ReloadWith sets Restarting before it calls back into StartWith, so this check sees
            // Restarting rather than Enabled on the second call and does not loop.
            if (sharingStatus == SharingStatus.Enabled)
            {
                return ReloadWith(options);
            }

            bool             started                = false;
            DateTime startTime = DateTime.Now;

            // The mutex is taken before the try and released after both try blocks. An exception
            // inside either block is caught first, so the release is still reached.
            hotspotConfigureMutex.WaitOne();
            
            try
            {
                using (new SmartLock("StartWith.starting", StatusLock))
                {
                    // A restart keeps the Restarting status. A plain start moves to Starting, so
                    // Configuring is true in both cases until the final result is set.
                    if (getIxledorStatus() != SharingStatus.Restarting)
                    {
                        setIxledorStatus(SharingStatus.Starting);
                    }
                }
                log.Info("!!!! ENTER CONFIGURING ");
                // Copies the requested options into the live state. Everything below reads
                // ixledorState.data, not options.
                currentSettingsChanged(options);

                log.Info("C##################### the current settings are ssid=" + ixledorState.data.ssid  + " password=" + (string.IsNullOrEmpty(ixledorState.data.password) ? "" : "********") + " maxclients =" + ixledorState.data.maxClients + " internetid = " + ixledorState.data.currentAPGuid + " internet=" + ixledorState.data.internet + " internetguid=" + ixledorState.data.internetGuid + " mode=" + ixledorState.data.currentAPMode.mode.ToString() + " enc=" + ixledorState.data.currentAPMode.enc.ToString() + "  autoofftimeout = " + ixledorState.data.autoOffTimeout);

                // Licensing is refreshed before the three checks below, so they read the current
                // license state.
                ServiceHost.RefreshLicensing();

                bool invalidSSID = false;
                string invalidSSIDText = string.Empty;
                if (ixledorState.data.currentAPMode.mode != SharingType.ETHER)
                {
                    if (!HotspotLicense.getInstance().allow(LicenseAllowNameChanges))
                    {
                        // Required SSID prefix when name changes are not licensed. A theme
                        // extension of at least 5 characters replaces the default, and a trailing
                        // '-' is added if missing. For example, "Hotspot" becomes "Hotspot-",
                        // while an extension of "Abc" is ignored and "Ixledor-" stays.
                        string defaultSSID = "Ixledor-";
                        if (!string.IsNullOrEmpty(((IxledorTheme.Theme)ThemeProvider.GetCurrentTheme()).SsidExtension) && ((IxledorTheme.Theme)ThemeProvider.GetCurrentTheme()).SsidExtension.Length >= 5)
                        {
                            defaultSSID = ((IxledorTheme.Theme)ThemeProvider.GetCurrentTheme()).SsidExtension;
                            if (defaultSSID[defaultSSID.Length - 1] != '-')
                            {
                                defaultSSID += '-';
                            }
                        }

                        if (!ixledorState.data.ssid.StartsWith(defaultSSID))
                        {
                            invalidSSID = true;
                            invalidSSIDText += " NameChange";
                        }
                    }
                }

                // Internet sharing is refused only when the provider is set to the local value. A
                // provider given as an adapter GUID, or no provider at all, passes this check.
                if (!HotspotLicense.getInstance().allow(LicenseAllowInternetSharing))
                {
                    if(ixledorState.data.internetGuid.Equals(LocalInternetGuid))
                    {
                        invalidSSID = true;
                        invalidSSIDText += " InternetSharing";
                    }
                }

                if (!HotspotLicense.getInstance().allow(LicenseAllowBridging))
                {
                    if (ixledorState.data.currentAPMode.mode == SharingType.ETHER)
                    {
                        invalidSSID = true;
                        invalidSSIDText += " ETHERNETModeDisabled ";
                    }
                }

                // Any failed license check only sets INVALID_SSID with the list of features, in
                // the order they were checked. The settings are not saved, preConfigure and the
                // chain are skipped, and started stays false. The state still holds the requested
                // settings copied above.
                if (invalidSSID)
                {
                    LastError.SetErrorText("INVALID FUNCTIONALITY REQUESTED: " + invalidSSIDText);
                    LastError.SetErrorCode(INVALID_SSID);
                }
                else
                {
                    log.Debug("Writing settings to registry");
                    // Settings are saved before preConfigure, so a start that fails later still
                    // persists the requested settings.
                    SettingsPersistence.SaveSettings();
                    if (preConfigure())
                    {
                        log.Debug("## preconfigure success ----------------------------------");
                        // Sharing is reported as stopped before the chain starts. Every failure
                        // branch below calls StopSharing again.
                        InterfaceReporter.StopSharing();

                        log.Debug("Host_Net_Configuration ...");
                        // Each step runs only if the step before it returned true. The else
                        // branches run the stop-side calls in reverse order: the deeper the
                        // failure, the more steps they undo, ending with RunPostShutdown in every
                        // branch.
                        if (PluginDispatcher.RunPreStartup())
                        {
                            if (SettingsApplier.BeforeStart())
                            {
                                if (InterfaceConfigurator.EnableSharing())
                                {
                                    if (HotspotManager.StartHostedNetwork())
                                    {
                                        if (FirewallSetup.ApplyFirewallRules())
                                        {
                                            if (InterfaceReporter.StartSharing())
                                            {
                                                if (PluginDispatcher.RunPostStartup())
                                                {
                                                    if (SettingsApplier.AfterStart())
                                                    {
                                                        // we are sharing properly
                                                        if (AdapterPowerController.DefaultPowerState == AdapterPowerManagementState.HYBRID)
                                                            AdapterPowerController.SetAdapterPowerSaving(ixledorState.data.currentAPGuid, false);
                                                        started = true;
                                                        // The provider is resolved again once sharing runs,
                                                        // which raises HasInternetChange and, when the
                                                        // provider differs, ProviderInterfaceChanged.
                                                        updateProviderInterface();
                                                    }
                                                    else
                                                    {
                                                        SettingsApplier.BeforeStop();
                                                        PluginDispatcher.RunPreShutdown();
                                                        InterfaceReporter.StopSharing();
                                                        FirewallSetup.RevertFirewallRules();
                                                        HotspotManager.StopHostedNetwork();
                                                        InterfaceConfigurator.TryResetInterface();
                                                        SettingsApplier.AfterStop();
                                                        PluginDispatcher.RunPostShutdown();
                                                    }
                                                }
                                                else
                                                {
                                                    PluginDispatcher.RunPreShutdown();
                                                    InterfaceReporter.StopSharing();
                                                    FirewallSetup.RevertFirewallRules();
                                                    HotspotManager.StopHostedNetwork();
                                                    InterfaceConfigurator.TryResetInterface();
                                                    SettingsApplier.AfterStop();
                                                    PluginDispatcher.RunPostShutdown();
                                                }
                                            }
                                            else
                                            {
                                                InterfaceReporter.StopSharing();
                                                FirewallSetup.RevertFirewallRules();
                                                HotspotManager.StopHostedNetwork();
                                                InterfaceConfigurator.TryResetInterface();
                                                SettingsApplier.AfterStop();
                                                PluginDispatcher.RunPostShutdown();
                                            }
                                        }
                                        else
                                        {
                                            InterfaceReporter.StopSharing();
                                            HotspotManager.StopHostedNetwork();
                                            InterfaceConfigurator.TryResetInterface();
                                            SettingsApplier.AfterStop();
                                            PluginDispatcher.RunPostShutdown();
                                        }
                                    }
                                    else if (LastError.GetErrorCode() != INTERNET_PERMANENT_DOWN)
                                    {
                                        InterfaceReporter.StopSharing();
                                        InterfaceConfigurator.TryResetInterface();
                                        SettingsApplier.AfterStop();
                                        PluginDispatcher.RunPostShutdown();
                                    }
                                }
                                else
                                {
                                    InterfaceReporter.StopSharing();
                                    SettingsApplier.AfterStop();
                                    PluginDispatcher.RunPostShutdown();
                                }
                            }
                            else
                            {
                                InterfaceReporter.StopSharing();
                                PluginDispatcher.RunPostShutdown();
                            }
                        }
                    }
                }
                log.Debug("--ConfiguringFrontendWithNAT-- done ----");
                // errorText and errorCode are copied from LastError whether or not the start
                // succeeded.
                lastResult.res = started;
                lastResult.err.errorText = LastError.GetErrorText();
                lastResult.err.errorCode = LastError.GetErrorCode();
                // After a failed start, an ad-hoc adapter is reset unless the failure code is
                // INTERNET_PERMANENT_DOWN. In other modes resetAdhocAdapter does nothing.
                if (!lastResult.res && lastResult.err.errorCode != INTERNET_PERMANENT_DOWN)
                {
                    resetAdhocAdapter();
                }
                removeClientOrphans();
                // The start time is recorded even when the start failed. Stop and
                // RefreshClientStates measure from it.
                controlCountStartTicks = DateTime.Now.Ticks;
            }
            catch (Exception e)
            {
                log.Error("An unexpected error occured while starting with settings.", e);
                // An unexpected exception gives UNEXPECTED_START_EXCEPTION with a fixed support
                // message. started stays false, so the status below becomes Disabled.
                lastResult.res = false;
                lastResult.err.errorText = "Unexpected exception occurred.  Send debug dump to support@" + ThemeProvider.GetCurrentTheme().NameShort + ".example for troubleshooting.";
                lastResult.err.errorCode = UNEXPECTED_START_EXCEPTION;
            }
            try
            {
                log.Info("Starting the hotspot produced a result of " + Convert.ToString(lastResult.res) + " and code of " + String.Format("0x{0:X}", lastResult.err.errorCode) + " and err text = " + lastResult.err.errorText);
                log.Info("!!!! EXIT CONFIGURING");
                DateTime endTime = DateTime.Now;
                log.Info("!!!STARTWITH ### Hotspot startup took " + endTime.Subtract(startTime).TotalSeconds + " seconds!!!");
                if (started)
                {
                    // Only successful starts send this timed event, with the start duration in
                    // whole seconds.
                    EventTracker.TrackTimedEvent("HandlerEvent", "DaemonStartAttempt", options.currentAPMode.mode.ToString() + "-" + options.currentAPMode.enc.ToString(), (int)endTime.Subtract(startTime).TotalSeconds);
                }
                changedConfiguration = true;
                // The final status replaces Starting or Restarting. A failed start always ends
                // Disabled, even when the hotspot was already running before a restart.
                using (new SmartLock("StartWith.result", StatusLock))
                {
                    if (started)
                    {
                        setIxledorStatus(SharingStatus.Enabled);
                    }
                    else
                    {
                        setIxledorStatus(SharingStatus.Disabled);
                    }
                }

                if (ixledorState.data.currentAPMode.mode == SharingType.AP)
                {
                    DateTime timeApStartAttempted           = DateTime.Now;
                    ++apStartAttemptsSinceStartup;
                    ++apStartAttemptsSinceLastSleepWake;
                    ixledorstats stats                   = new ixledorstats();
                    stats.apStartAttemptsLastSleepWake      = apStartAttemptsSinceLastSleepWake;
                    stats.apStartAttemptsSinceStartup       = apStartAttemptsSinceStartup;
                    // Both ages are whole seconds at the time of the attempt. For example, an
                    // attempt 90 seconds after Load reports 90 since startup, and 0 since
                    // sleep-wake while daemonLastSleepWake is still MinValue.
                    stats.secondsSinceLastSleepWake         = daemonLastSleepWake == DateTime.MinValue ? 0 : (UInt64)timeApStartAttempted.Subtract(daemonLastSleepWake).TotalSeconds;
                    stats.secondsSinceStartup               = (UInt64)timeApStartAttempted.Subtract(daemonStartup).TotalSeconds;

                    if (started)
                    {
                        DDBReportManager.AddSuccessfulStart(ixledorState.data.currentAPGuid, stats);
                    }
                    else
                    {
                        DDBReportManager.AddErrorStart(ixledorState.data.currentAPGuid, lastResult.err.errorCode, stats);
                    }
                }
                else if (ixledorState.data.currentAPMode.mode == SharingType.ADHOC)
                {
                    // In ad-hoc mode, the event records whether any listed interface also supports
                    // AP mode. The list is the one last filled by GetState.
                    bool isWifiDriverUsingNew_stack = false;
                    foreach (InterfaceData i in ixledorState.interfaceList)
                    {
                        foreach (SharingMode j in i.SupportedModes)
                        {
                            if (j.mode == SharingType.AP)
                            {
                                isWifiDriverUsingNew_stack = true;
                            }
                        }
                    }
                    EventTracker.TrackEvent("HandlerEvent", "DaemonStartAttempt", isWifiDriverUsingNew_stack ? "ADHOC_WLANEXT" : "ADHOC_OLD-WAY");
                }

                if (started)
                {
                    SuccessiveFailedStarts = 0;
                    // The status is already Enabled when this thread starts, so checkHotspotIp
                    // passes its own check. StartWith returns without waiting for it.
                    new Thread(() => networkEventCallback()).Start();
                }
                else
                {
                    ++SuccessiveFailedStarts;
                }
                // Cleared here, so the next start counts as requested from outside unless its
                // caller sets the flag again.
                ConfigurationInitiatedFromService = false;
            }

            catch (Exception e)
            {
                log.Error("An unexpected error occured.", e);
            }
            // Released after all result handling, so a start or stop waiting on the mutex sees the
            // final status.
            hotspotConfigureMutex.ReleaseMutex();
            return lastResult;
        }

        /// <summary>
        /// Returns the current provider. When only one Wi-Fi interface exists and the provider is
        /// Wi-Fi, it renames it to the WIFI text. The rename changes the shared object itself, so
        /// ProviderInterface shows the same name afterwards.
        /// </summary>
        internal static InterfaceData GetNamedProviderInterface()
        {
            InterfaceData provider = ProviderInterface;
            if (provider != null)
            {
                if (just_one_wifi)
                {
                    if (provider.Type == InterfaceType.Wifi)
                    {
                        provider.Name = WIFI;
                    }
                }
            }
            return provider;
        }

        internal static long GetLastStartTicks()
        {
            return controlCountStartTicks;
        }

        /// <summary>
        /// Stops sharing. It is refused while another configuration runs, unless a restart is under
        /// way. The status becomes Stopping unless it is Restarting or Paused. All stop steps run
        /// under the mutex, and only when every one succeeds are clients marked disconnected with
        /// their time recorded. The ad-hoc reset, orphan removal and settings save run whatever the
        /// outcome. A failed stop leaves the status Enabled, while Restarting and Paused are never
        /// overwritten. Telemetry reports the time since the last start.
        /// </summary>
        public static ActionResult Stop()
        {
            if (Configuring && getIxledorStatus() != SharingStatus.Restarting)
            {
                ActionResult result         = new ActionResult();
                result.res                  = false;
                result.err.errorCode        = STARTING_IN_PROGRESS;
                result.err.errorText        = "Ixledor is currently being configured!";
                return result;
            }

            bool stopped            = false;
            DateTime startTime      = DateTime.Now;
            try
            {
                using (new SmartLock("Stop", StatusLock))
                {
                    // Restarting and Paused are kept, so ReloadWith and PauseSharing can still
                    // tell their state after the stop.
                    if (getIxledorStatus() != SharingStatus.Restarting && getIxledorStatus() != SharingStatus.Paused)
                    {
                        setIxledorStatus(SharingStatus.Stopping);
                    }
                }
                log.Info("The hotspot is going to try to bring the filter driver fore, bring all adapters to a sane state, and bring the network to a normal state");
                try
                {
                    hotspotConfigureMutex.WaitOne();
                    // Every step runs even when an earlier one fails; the hotspot counts as stopped
                    // only when all of them succeed.
                    if (SettingsApplier.BeforeStop() & PluginDispatcher.RunPreShutdown() & InterfaceReporter.StopSharing() & FirewallSetup.RevertFirewallRules()
                        & HotspotManager.StopHostedNetwork() & InterfaceConfigurator.TryResetInterface() & SettingsApplier.AfterStop() & PluginDispatcher.RunPostShutdown())
                    {
                        // In the HYBRID power state, power saving is switched back on once the
                        // hotspot is fully stopped.
                        if (AdapterPowerController.DefaultPowerState == AdapterPowerManagementState.HYBRID)
                            AdapterPowerController.SetAdapterPowerSaving(ixledorState.data.currentAPGuid, true);
                        stopped = true;

                        //update client info so we dont have clients that are connected to an off hotspot
                        DateTime now = DateTime.Now;
                        foreach (IxledorNOWClientData i in ClientServices.GetClientList())
                        {
                            // Only connected clients are changed, and their time up to now is
                            // added to secondsConnected. Unlike RefreshClientStates, this keeps
                            // their IP and makes no firewall change.
                            if (i.state == ClientState.Connected)
                            {
                                if (now.CompareTo(i.dateconnected) > 0)
                                    i.secondsConnected += Convert.ToUInt64(now.Subtract(i.dateconnected).TotalSeconds);
                                i.state = ClientState.Disconnected;
                            }
                        }
                    }

                    lastResult.res = stopped;
                    lastResult.err.errorText = LastError.GetErrorText();
                    lastResult.err.errorCode = LastError.GetErrorCode();

                    // The ad-hoc reset and orphan removal run after a failed stop too.
                    resetAdhocAdapter();
                    removeClientOrphans();

                    log.Debug("--ConfigureAndNat-- done. Success is " + Convert.ToString(lastResult.res) + " ----");
                }
                catch (Exception e)
                {
                    log.Error("An unexpected error occured while stopping ixledor.", e);
                    lastResult.res = false;
                    lastResult.err.errorText = "An unexpected error occured while stopping ixledor.";
                    lastResult.err.errorCode = UNEXPECTED_STOP_EXCEPTION;
                    log.Debug("--ConfigureAndNat-- failed ----");
                }
                finally
                {
                    hotspotConfigureMutex.ReleaseMutex();
                    log.Info("Stopping the hotspot produced a result of " + Convert.ToString(lastResult.res) + " and code of " + String.Format("0x{0:X}", lastResult.err.errorCode) + " and err text = " + lastResult.err.errorText);
                    log.Info("!!!! EXIT CONFIGURING");
                    DateTime endTime = DateTime.Now;
                    log.Info("!!!STOP ### Hotspot shutdown took " + endTime.Subtract(startTime).TotalSeconds + " seconds!!!");
                    // Settings are saved in the finally block, so the updated client times are
                    // stored even when a step threw.
                    SettingsPersistence.SaveSettings();
                    changedConfiguration = true;
                }
            }
            catch (Exception e)
            {
                log.Error("An unexpected error occured while stopping ixledor.", e);
                lastResult.res = false;
                lastResult.err.errorText = "An unexpected error occured while stopping ixledor.";
                lastResult.err.errorCode = UNEXPECTED_STOP_EXCEPTION;
            }
            finally
            {
                using (new SmartLock("Stop.result", StatusLock))
                {
                    // A stop that did not succeed reports Enabled, even if some steps did tear the
                    // hotspot down.
                    if (!stopped)
                    {
                        if (getIxledorStatus() != SharingStatus.Restarting && getIxledorStatus() != SharingStatus.Paused)
                        {
                            setIxledorStatus(SharingStatus.Enabled);
                        }
                    }
                    else
                    {
                        if (getIxledorStatus() != SharingStatus.Restarting && getIxledorStatus() != SharingStatus.Paused)
                        {
                            setIxledorStatus(SharingStatus.Disabled);
                        }
                    }
                }
            }
            try
            {
                // The elapsed time runs from the end of the last StartWith. For example, a hotspot
                // started 3600 seconds ago reports 3600.
                long startedAt = GetLastStartTicks();
                long curAt = DateTime.Now.Ticks;
                long timeInHotspotDeltaTicks = curAt - startedAt;
                EventTracker.TrackTimedEvent("HandlerEvent", "DaemonStopAttempt", ixledorState.data.currentAPMode.mode.ToString() + "-" + ixledorState.data.currentAPMode.enc.ToString(), (int)TimeSpan.FromTicks(timeInHotspotDeltaTicks).TotalSeconds);
            }
            catch (Exception e)
            {
                log.Error("An unexpected error occured while stopping ixledor.", e);
            }
            return lastResult;
        }

        /// <summary>
        /// Rebuilds the interface list on every call with LogInterfaces and counts the Wi-Fi
        /// entries. With exactly one, just_one_wifi becomes true and that entry is renamed to the
        /// WIFI text. For example, with an Ethernet and one Wi-Fi entry, the second entry is
        /// renamed; with two Wi-Fi entries, no name changes and the flag is false. It returns the
        /// shared state, or null when anything throws.
        /// </summary>
        public static IxledorState GetState()
        {
            try
            {
                int wifiCount = 0;
                ixledorState.interfaceList = InterfaceReporter.LogInterfaces();
                int wifiIndex = -1;
                int currentIndex = -1;
                foreach (InterfaceData i in ixledorState.interfaceList)
                {
                    ++currentIndex;
                    if (i.Type == InterfaceType.Wifi)
                    {
                        wifiIndex = currentIndex;
                        ++wifiCount;
                    }
                }
                if (wifiCount == 1)
                {
                    just_one_wifi = true;
                    ixledorState.interfaceList[wifiIndex].Name = WIFI;
                }
                else
                    just_one_wifi = false;
                return ixledorState;
            }
            catch (Exception e)
            {
                log.Error("An unexpected error occured while getting current state.", e);
                return null;
            }
        }

        /// <summary>
        /// Returns the live settings object, not a copy, so a caller that changes it changes the
        /// running state. Returns null before Load has created the state.
        /// </summary>
        public static HotspotSettings GetSettings()
        {
            try
            {
                if (ixledorState == null)
                {
                    return null;
                }
                return ixledorState.data;
            }

            catch (Exception e)
            {
                log.Error("An unexpected error occured while getting current settings.", e);
                return null;
            }
        }

        /// <summary>
        /// Updates the timeout in the live state and saves settings at once. It needs Load to have
        /// created the state.
        /// </summary>
        public static void UpdateAutoOffTimeLimit(UInt32 limit)
        {
            ixledorState.data.autoOffTimeout = limit;
            SettingsPersistence.SaveSettings();
        }

        /// <summary>
        /// Only in ad-hoc mode, it hands the hotspot adapter to ToggleAdapterSharing with a first
        /// argument of true, where preConfigure passes false. Other modes do nothing.
        /// </summary>
        private static void resetAdhocAdapter()
        {
            if (GetSettings().currentAPMode.mode == SharingType.ADHOC)
            {
                List<string>                interfacesToInitialize = new List<string>();
                interfacesToInitialize.Add(GetSettings().currentAPGuid);
                HotspotManager.ToggleAdapterSharing(true, true, interfacesToInitialize);
            }
        }

        /// <summary>
        /// Prepares the system before the start chain. It checks the filter driver, prepares the
        /// adapter, runs a timed preparation step and sets adapter power saving. In AP mode it
        /// leaves any ad-hoc network, then checks the radio, or the DHCP case for bridging, starts
        /// the hosted network in AP mode and turns off connection sharing on the hotspot adapter.
        /// It returns false with LastError set when the driver is missing, the timed step fails,
        /// the radio is off or absent, bridging meets DHCP, or the hosted network reports an error.
        /// Exceptions in the other steps are only logged.
        /// </summary>
        private static bool preConfigure()
        {
            StartSettingsContext settingsContext = new StartSettingsContext();
            // The helper is stopped before any adapter work.
            DnsHijackMonitor.KillHelper();

            bool driverMissing = false;
            // The handle is opened only for this check and closed right away, including when it
            // opened but the driver reports it is not loaded.
            IntPtr driver = Ndisapi.OpenFilterDriver(FilterDriverName);
            if (driver == IntPtr.Zero || !Ndisapi.IsDriverLoaded(driver))
            {
                driverMissing = true;
            }
            if (driver != IntPtr.Zero)
            {
                Ndisapi.CloseFilterDriver(driver);
            }
            if (driverMissing)
            {
                LastError.SetErrorCode(FILTER_DRIVER_NOT_LOADED);
                LastError.SetErrorText("The network filter driver is not loaded");
                return false;
            }

            settingsContext.Settings = GetSettings();
            try
            {
                log.Debug("Preparing the hotspot adapter");
                List<string> interfacesToInitialize = new List<string>();
                interfacesToInitialize.Add(settingsContext.Settings.currentAPGuid);
                // An exception while preparing the adapter is only logged, and preparation goes on
                // to the timed step.
                HotspotManager.ToggleAdapterSharing(false, true, interfacesToInitialize);
            }
            catch (Exception e)
            {
                log.Error("Failed to prepare the hotspot adapter", e);
            }

            try
            {
                TimedStartContext timedContext = new TimedStartContext();
                timedContext.Context = settingsContext;
                timedContext.Succeeded = false;
                // Succeeded starts false and is read after TimedWorker.Run returns with its 30000
                // ms limit. If the timed work has not set it to true by then, the start fails with
                // ADAPTER_PREPARATION_TIMEOUT. An exception from the run is only logged, and
                // preparation continues.
                TimedWorker.Run(30000, new TimedWorker.timedThread(timedContext.Execute));
                if (!timedContext.Succeeded)
                {
                    LastError.SetErrorText("Timed out while preparing the hotspot adapter");
                    LastError.SetErrorCode(ADAPTER_PREPARATION_TIMEOUT);
                    return false;
                }
            }
            catch (Exception e)
            {
                log.Error("Failed while preparing the hotspot adapter", e);
            }

            // ALWAYS_ON and HYBRID pass true, and ALWAYS_OFF passes false. Any other default power
            // state leaves the adapter's setting untouched.
            if (AdapterPowerController.DefaultPowerState == AdapterPowerManagementState.ALWAYS_ON || AdapterPowerController.DefaultPowerState == AdapterPowerManagementState.HYBRID)
            {
                AdapterPowerController.SetAdapterPowerSaving(settingsContext.Settings.currentAPGuid, true);
            }
            else if (AdapterPowerController.DefaultPowerState == AdapterPowerManagementState.ALWAYS_OFF)
            {
                AdapterPowerController.SetAdapterPowerSaving(settingsContext.Settings.currentAPGuid, false);
            }

            if (settingsContext.Settings.currentAPMode.mode == SharingType.AP)
            {
                WlanClient client = null;
                try
                {
                    try
                    {
                        client = new WlanClient();
                        foreach (WlanClient.WlanInterface wlanInterface in client.Interfaces)
                        {
                            try
                            {
                                // Only the hotspot adapter is disconnected, and only when it is
                                // joined to an ad-hoc (Independent) network. An interface whose
                                // connection cannot be read throws, the error is logged, and the
                                // loop goes on.
                                if (Comparators.CompareGuidStrings(wlanInterface.InterfaceGuid.ToString(), settingsContext.Settings.currentAPGuid)
                                    && wlanInterface.CurrentConnection.wlanAssociationAttributes.dot11BssType == Dot11BssType.Independent)
                                {
                                    log.Debug("Disconnecting the adapter from an ad-hoc network");
                                    wlanInterface.Disconnect();
                                }
                            }
                            catch (Exception e)
                            {
                                log.Error("Failed to check the adapter connection", e);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("Failed to enumerate wireless interfaces", e);
                    }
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
            }

            if (settingsContext.Settings.currentAPMode.mode == SharingType.AP || settingsContext.Settings.currentAPMode.mode == SharingType.ADHOC)
            {
                log.Debug("Checking the wireless interface state");
                InterfaceState state = WifiInterfaceControl.GetInterfaceState(settingsContext.Settings.currentAPGuid);
                log.Debug("Wireless interface state is " + state);
                switch (state)
                {
                    // Connected and Disconnected both let the start continue, as does any state
                    // not listed.
                    case InterfaceState.Connected:
                    case InterfaceState.Disconnected:
                        break;
                    // A software-disabled radio is switched on only for a start the service itself
                    // requested, and only if SetRadioState succeeds. For example, a start
                    // requested from outside with the radio off fails with RADIO_SOFTWARE_OFF.
                    case InterfaceState.SoftwareRadioOff:
                        if (ConfigurationInitiatedFromService && WifiInterfaceControl.SetRadioState(settingsContext.Settings.currentAPGuid, true))
                        {
                            break;
                        }
                        LastError.SetErrorText("The wireless radio is switched off");
                        LastError.SetErrorCode(RADIO_SOFTWARE_OFF);
                        return false;
                    case InterfaceState.HardwareRadioOff:
                        LastError.SetErrorText("The wireless radio is switched off by its hardware switch");
                        LastError.SetErrorCode(RADIO_HARDWARE_OFF);
                        return false;
                    case InterfaceState.NotPresent:
                        LastError.SetErrorText("The wireless interface is not available");
                        LastError.SetErrorCode(INTERFACE_NOT_PRESENT);
                        return false;
                    default:
                        break;
                }
            }
            else if (settingsContext.Settings.currentAPMode.mode == SharingType.ETHER && Ixledor.Library.Network.Adapter.Information.IsInterfaceOnDhcpNetwork(settingsContext.Settings.currentAPGuid))
            {
                LastError.SetErrorText(string.Concat("The selected adapter is on a DHCP network, which ", ThemeProvider.GetCurrentTheme().NameShort, " cannot bridge"));
                LastError.SetErrorCode(BRIDGE_ON_DHCP_NETWORK);
                return false;
            }

            // A non-zero error code from the hosted network start ends preparation with that code
            // and text. An exception is only logged and preparation continues.
            if (settingsContext.Settings.currentAPMode.mode == SharingType.AP)
            {
                try
                {
                    Errors startError = HostedNetworkControl.StartHostedNetwork();
                    if (startError.errorCode != 0)
                    {
                        LastError.SetErrorText(startError.errorText);
                        LastError.SetErrorCode(startError.errorCode);
                        return false;
                    }
                }
                catch (Exception e)
                {
                    log.Error("Failed to start the hosted network", e);
                }
                log.Debug("Hosted network started");
            }

            // Windows connection sharing is turned off only when the hotspot adapter is the
            // private side of an active share. Failures are logged at debug level and do not stop
            // the start.
            try
            {
                NetSharingManager manager = new NetSharingManagerClass();
                foreach (INetConnection connection in manager.EnumEveryConnection)
                {
                    INetSharingConfiguration sharingConfiguration = manager.get_INetSharingConfigurationForINetConnection(connection);
                    if (sharingConfiguration.SharingEnabled && sharingConfiguration.SharingConnectionType == tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PRIVATE)
                    {
                        INetConnectionProps props = manager.get_NetConnectionProps(connection);
                        if (Comparators.CompareGuidStrings(props.Guid, settingsContext.Settings.currentAPGuid))
                        {
                            log.Debug("Disabling connection sharing on the hotspot adapter");
                            sharingConfiguration.DisableSharing();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Debug("Failed to disable connection sharing on the hotspot adapter", e);
            }
            return true;
        }

        /// <summary>
        /// Does nothing while a configuration runs. Otherwise it starts with the current settings,
        /// which becomes a full ReloadWith when sharing is already Enabled.
        /// </summary>
        internal static void RestartIfIdle()
        {
            using (new SmartLock("RestartIfIdle", StatusLock))
            {
                if (Configuring)
                {
                    return;
                }
                log.Debug("Restarting the hotspot");
            }
            ConfigurationInitiatedFromService = true;
            StartWith(GetSettings());
        }

        /// <summary>
        /// Sets Paused under the lock, then calls Stop. Stop keeps Paused instead of Stopping or
        /// Disabled, and detectSharingStatus returns Paused unchanged, so the status stays Paused
        /// until a start sets a new one.
        /// </summary>
        internal static void PauseSharing()
        {
            using (new SmartLock("PauseSharing", StatusLock))
            {
                if (Configuring)
                {
                    return;
                }
                log.Debug("Pausing the hotspot");
                setIxledorStatus(SharingStatus.Paused);
            }
            Stop();
        }

        /// <summary>
        /// Replaces the stored status with the one read from the system, which raises StatusChanged
        /// when they differ.
        /// </summary>
        internal static void SyncSharingStatus()
        {
            applySharingStatus(detectSharingStatus());
        }

        private static void applySharingStatus(SharingStatus status)
        {
            setIxledorStatus(status);
        }

        internal static SharingStatus GetSharingStatus()
        {
            return getIxledorStatus();
        }

        /// <summary>
        /// Starts with the current settings when forced, or while SuccessiveFailedStarts is below
        /// MaxSuccessiveFailedAutoStarts. For example, after two failures in a row only a forced
        /// call starts again.
        /// </summary>
        internal static void RetryStart(bool force)
        {
            if (force || SuccessiveFailedStarts < MaxSuccessiveFailedAutoStarts)
            {
                log.Debug("Automatic start attempt " + (SuccessiveFailedStarts + 1));
                ConfigurationInitiatedFromService = true;
                StartWith(GetSettings());
            }
        }

        /// <summary>
        /// True for Restarting, Starting and Stopping. Enabled, Disabled and Paused count as idle.
        /// </summary>
        public static bool Configuring
        {
            get
            {
                using (new SmartLock("Configuring", StatusLock))
                {
                    SharingStatus status = getIxledorStatus();
                    return status == SharingStatus.Restarting || status == SharingStatus.Starting || status == SharingStatus.Stopping;
                }
            }
        }

        public delegate void StatusChangedHandler(SharingStatus status);
        public static event StatusChangedHandler StatusChanged;

        private static SharingStatus getIxledorStatus()
        {
            using (new SmartLock("getIxledorStatus", StatusLock))
            {
                return currentStatus;
            }
        }

        /// <summary>
        /// Only an actual change is logged and announced. The event is raised on a new thread, so
        /// handlers do not run inside StatusLock.
        /// </summary>
        private static void setIxledorStatus(SharingStatus status)
        {
            using (new SmartLock("setIxledorStatus", StatusLock))
            {
                if (status != currentStatus)
                {
                    log.Debug("Sharing status changed to " + status);
                    currentStatus = status;
                    new Thread(() =>
                    {
                        if (StatusChanged != null)
                            StatusChanged(currentStatus);
                    }).Start();
                }
            }
        }

        public delegate void ProviderInterfaceChangedHandler(InterfaceData providerInterface);
        public static event ProviderInterfaceChangedHandler ProviderInterfaceChanged;

        public static InterfaceData ProviderInterface
        {
            get
            {
                return providerInterface;
            }
        }

        /// <summary>
        /// Treats the provider as changed when exactly one of the old and new values is null, when
        /// their GUIDs differ, or when their Ip, Mac, Name, Type or hasInternet differ. Two nulls
        /// count as unchanged. A change is stored and raises ProviderInterfaceChanged on a new
        /// thread. HasInternetChange is raised synchronously on every call, with false when there
        /// is no provider.
        /// </summary>
        private static void setProviderInterface(InterfaceData newInterface)
        {
            bool changed = false;
            if (newInterface != null || providerInterface != null)
            {
                if ((newInterface == null && providerInterface != null) || (newInterface != null && ProviderInterface == null))
                {
                    changed = true;
                }
                else if (!Comparators.CompareGuidStrings(newInterface.Guid, providerInterface.Guid))
                {
                    changed = true;
                }
                else if (!Comparators.areStringsEqual(newInterface.Ip, providerInterface.Ip) || !Comparators.areStringsEqual(newInterface.Mac, providerInterface.Mac)
                    || !Comparators.areStringsEqual(newInterface.Name, providerInterface.Name) || newInterface.Type != ProviderInterface.Type
                    || newInterface.hasInternet != ProviderInterface.hasInternet)
                {
                    changed = true;
                }
            }
            if (changed)
            {
                providerInterface = newInterface;
                new Thread(() =>
                {
                    if (ProviderInterfaceChanged != null)
                        ProviderInterfaceChanged(providerInterface);
                }).Start();
            }
            if (newInterface != null)
            {
                log.Debug("Provider interface has internet: " + newInterface.hasInternet);
                if (HasInternetChange != null)
                {
                    HasInternetChange(newInterface.hasInternet);
                }
            }
            else
            {
                log.Debug("There is no provider interface");
                if (HasInternetChange != null)
                {
                    HasInternetChange(false);
                }
            }
        }

        /// <summary>
        /// Carries the settings for the timed preparation run in preConfigure.
        /// </summary>
        private sealed class StartSettingsContext
        {
            public HotspotSettings Settings;
        }

        private sealed partial class TimedStartContext
        {
            /// <summary>
            /// The context handed to the timed preparation run. preConfigure sets Succeeded to
            /// false before the run and treats the start as timed out unless it is true afterwards.
            /// </summary>
            public StartSettingsContext Context;
            public bool Succeeded;
        }

        /// <summary>
        /// Explicit layout for one neighbor-table row read by processAssociatedClientsAlternative.
        /// The code reads InterfaceIndex at offset 28, PhysicalAddress at 40, PhysicalAddressLength
        /// at 72, NeighborState at 76 and the IPv4 address at 4. Several fields share offsets as
        /// views of the same bytes. SizeOf of this struct sets the row stride when the table is
        /// copied.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct IpNetRow2
        {
            [FieldOffset(0)]
            public ushort Family;
            [FieldOffset(2)]
            public ushort Port;
            [FieldOffset(4)]
            public uint Ipv4Address;
            [FieldOffset(8)]
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] Ipv4Padding;
            [FieldOffset(0)]
            public ulong AddressAsUlong;
            [FieldOffset(0)]
            public ushort FamilyAsUshort;
            [FieldOffset(28)]
            public uint InterfaceIndex;
            [FieldOffset(32)]
            public ulong InterfaceLuid;
            [FieldOffset(33)]
            public ushort LuidHighBits;
            [FieldOffset(36)]
            public ushort LuidMidBits;
            [FieldOffset(38)]
            public ushort LuidLowBits;
            [FieldOffset(40)]
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] PhysicalAddress;
            [FieldOffset(72)]
            public uint PhysicalAddressLength;
            [FieldOffset(76)]
            public NlNeighborState NeighborState;
            [FieldOffset(80)]
            public ushort Flags;
            [FieldOffset(80)]
            [MarshalAs(UnmanagedType.U1)]
            public bool IsRouter;
            [FieldOffset(81)]
            [MarshalAs(UnmanagedType.U1)]
            public bool IsUnreachable;
            [FieldOffset(84)]
            public uint LastUnreachableTime;
            [FieldOffset(84)]
            public uint LastReachableTime;
        }

        /// <summary>
        /// Sequential layout for one row from GetIpNetTable, in field order: index, address length,
        /// eight MAC bytes, IPv4 address and neighbor type, 24 bytes in all.
        /// processAssociatedClients uses that size as the row stride and reads only the first six
        /// MAC bytes.
        /// </summary>
        private struct IpNetRow
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint InterfaceIndex;
            [MarshalAs(UnmanagedType.U4)]
            public uint PhysicalAddressLength;
            [MarshalAs(UnmanagedType.U1)]
            public byte MacByte0;
            [MarshalAs(UnmanagedType.U1)]
            public byte MacByte1;
            [MarshalAs(UnmanagedType.U1)]
            public byte MacByte2;
            [MarshalAs(UnmanagedType.U1)]
            public byte MacByte3;
            [MarshalAs(UnmanagedType.U1)]
            public byte MacByte4;
            [MarshalAs(UnmanagedType.U1)]
            public byte MacByte5;
            [MarshalAs(UnmanagedType.U1)]
            public byte MacByte6;
            [MarshalAs(UnmanagedType.U1)]
            public byte MacByte7;
            [MarshalAs(UnmanagedType.U4)]
            public uint Ipv4Address;
            [MarshalAs(UnmanagedType.U4)]
            public uint NeighborType;
        }
    }
}
