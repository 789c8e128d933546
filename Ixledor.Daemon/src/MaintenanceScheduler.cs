/*
 * Runs one background thread that, every five seconds, steps a counter through a five-step cycle
 * and uses the step to pick which upkeep jobs run on that pass. The jobs cover power state,
 * sharing status sync, client list refresh and saving, restarting stopped sharing, cleaning up
 * hotspot wifi interfaces, stopping sharing for tethering, for Ethernet internet or at the trial
 * time limit, and plugin status checks. Start and Stop share one lock and the static running flag,
 * which the loop reads before each pass, and Stop waits for the thread to end. Two longer-interval
 * checks start their own background threads, limited by timestamps kept in this class.
 */
using Ixledor.Branding;
using Ixledor.Daemon;
using Ixledor.Hotspot.Licensing;
using Ixledor.Plugin;
using log4net;
using log4net.Config;
using NativeWifi;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Runtime.InteropServices;

/// <summary>
/// Runs in its own thread an loops while active to keep various parts of the service maintained
/// </summary>
internal sealed partial class MaintenanceScheduler
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int IsDebuggerPresent();

    protected static readonly ILog Logger = LogManager.GetLogger(typeof(MaintenanceScheduler));
    /// <summary>
    /// Lock object for start/stop logic
    /// </summary>
    private static object startStopLock = new object();
    /// <summary>
    /// Null until Start creates the thread, and null again after Stop has joined it.
    /// </summary>
    private static Thread loopThread = null;
    /// <summary>
    /// Written under the lock by Start and Stop. The loop reads it only before each pass, so after
    /// Stop clears it the pass in progress still finishes, sleep included, before the thread exits.
    /// </summary>
    private static bool running = false;
    /// <summary>
    /// The power state last acted on. Starting at NONE makes the first step 0 call AllowSleep
    /// whenever the current state is anything other than NONE.
    /// </summary>
    private static Ixledor.Daemon.PowerManagementState lastPowerState = Ixledor.Daemon.PowerManagementState.NONE;

    /// <summary>
    /// Starts at -1 so the first pass increments it to step 0, which runs the scan, power, sync,
    /// auto-restart and license jobs at once.
    /// </summary>
    private static int loopCounter = -1;

    /// <summary>
    /// The number of steps in the cycle. Each pass is padded to about five seconds, so any given
    /// step comes round roughly every 25 seconds.
    /// </summary>
    private static int loopCycleLength = 5;



    /// <summary>
    /// MinValue makes the first CheckForAdapterBouncing call find more than its interval elapsed,
    /// so its worker starts on the very first step 0.
    /// </summary>
    private static DateTime lastAdapterBouncingCheck = DateTime.MinValue;
    /// <summary>
    /// Same role as lastAdapterBouncingCheck, for checkForOnDHCP, so the DHCP worker also starts on
    /// the first step 0.
    /// </summary>
    private static DateTime lastDhcpCheck = DateTime.MinValue;



    /// <summary>
    /// Starting twice reuses the same thread object while it runs; Stop drops the finished thread,
    /// so a Start after a Stop creates a new one.
    /// </summary>
    public static void Start()
    {
        try
        {
            // Stop takes the same lock object, so Start cannot create or start a thread while Stop
            // is still waiting for the old one to end.
            using (var smartLock = new Ixledor.Library.Threading.SmartLock("BackgroundLoopThread.Start", startStopLock))
            {
                // Create new thread to service.
                if (loopThread == null)
                {
                    // As a background thread, it does not keep the process alive on its own.
                    loopThread = new Thread(BackgroundLoop);
                    loopThread.Name = "SharingManager-Background-Thread";
                    loopThread.IsBackground = true;
                }
                //Indicate we want to start.
                running = true;

                // Start the service thread.
                if (!loopThread.IsAlive)
                {
                    // The IsAlive guard keeps an already running thread from being started again,
                    // since Thread.Start throws on a thread that has been started.
                    loopThread.Start();
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Error in IxledorLoop.Start()", ex);
        }
    }

    /// <summary>
    /// Stop background executive thread.
    /// </summary>
    public static void Stop()
    {
        try
        {
            using (var smartLock = new Ixledor.Library.Threading.SmartLock("BackgroundLoopThread.Start", startStopLock))
            {
                // Set running run state flag to false to stop thread.
                running = false;
                if (loopThread != null)
                {
                    // Join runs while the lock is held and waits for the current pass, including
                    // its sleep of up to five seconds, to finish.
                    if (loopThread.IsAlive)
                        loopThread.Join();
                    loopThread = null;

                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Error in BackgroundLoopThread.Stop()", ex);
        }
    }

    /// <summary>
    /// Loop for AP management and logging events of customer connection details.
    /// </summary>
    private static void BackgroundLoop()
    {

        // This client is never used in the loop body and is disposed when the loop ends; the driver
        // check below creates and disposes its own WlanClient on each pass that runs it.
        NativeWifi.WlanClient wlanClient = new WlanClient();
        while (running)
        {
            try
            {
                // Taken at the start of the pass so that the time spent on the jobs can be
                // subtracted from the five-second sleep.
                DateTime loopStart = DateTime.Now;
                // Cycles 0,1,2,3,4,0 and so on: the first pass gets (-1+1)%5 = 0, and the sixth
                // pass gets 5%5 = 0 again.
                loopCounter = (loopCounter + 1) % loopCycleLength;

                // While suspending is set, every job is skipped, but the counter still advances
                // and the pass still sleeps, so the cycle position keeps moving during suspension.
                if (!IxledorNOWService.suspending)
                {
                    //local vars
                    Boolean doPowerManagement = false; //calls pm load and shutdown
                    Boolean doClientUpdate = false; //updates client list
                    Boolean doShutdownDriver = false; //tears down virtual driver adapter
                    Boolean doCheckForPhysicalAdapter = false;
                    Boolean doShutoffWifi = false;
                    Boolean doSyncSharingStatus = false;
                    Boolean doAutoDisable = false;
                    Boolean doPluginStatusCheck = false;
                    Boolean doCheckTethering = false;
                    Boolean doLicenseCheck = false;
                    Boolean doScanNow = false;
                    // Steps: 0 runs scans, power, sync, auto-restart and license; 1 and 3 refresh
                    // clients, with 1 also checking plugins; 2 cleans driver interfaces; 4 handles
                    // the Ethernet restart, tethering and wifi shutoff.
                    switch (loopCounter)
                    {
                        case 0: //Once Every X
                            doScanNow = true;
                            doPowerManagement = true;
                            doSyncSharingStatus = true;
                            doAutoDisable = true;
                            doLicenseCheck = true;
                            break;
                        case 1:
                            doClientUpdate = true;
                            doPluginStatusCheck = true;
                            break;
                        case 2:
                            doShutdownDriver = true;
                            break;
                        case 3:
                            doClientUpdate = true;
                            break;
                        case 4:
                            doCheckForPhysicalAdapter = true;
                            doCheckTethering = true;
                            doShutoffWifi = true;
                            break;
                    }

                    if (doScanNow)
                    {
                        // Both helpers start a worker only when their own interval has passed, so
                        // on most step 0 passes they return without doing anything.
                        CheckForAdapterBouncing();
                        checkForOnDHCP();
                    }

                    // Go through power management code.
                    if (doPowerManagement && PowerStateManager.CurrentState != lastPowerState)
                    {
                        // Reached only when the power state differs from the last one handled;
                        // lastPowerState is updated right after, so the same state does not
                        // trigger AllowSleep on every step 0.
                        PowerStateManager.AllowSleep();
                        lastPowerState = PowerStateManager.CurrentState;
                    }

                    if (doSyncSharingStatus)
                    {
                        IxledorNOWService.SyncSharingStatus();
                    }

                    //verify that AP not in the process of starting to run
                    if (!IxledorNOWService.Configuring)
                    {
                        // Client refresh and keeping the machine awake happen only while sharing
                        // is enabled and not in the middle of configuring.
                        if (IxledorNOWService.GetSharingStatus() == SharingStatus.Enabled)
                        {
                            if (doClientUpdate)
                            {
                                //process client list
                                bool clientListChanged = false;
                                // RefreshClientStates can set clientListChanged to true; the flag then
                                // stays true if clients are removed or the configuration has
                                // changed.
                                IxledorNOWService.RefreshClientStates(ref clientListChanged);

                                //update client details
                                DnsHijackMonitor.UpdateClientDetails(Ixledor.Daemon.ClientServices.GetClientList());

                                //if clients were removed, mark the list as changed
                                if (Ixledor.Daemon.ClientServices.shrinkClientList())
                                {
                                    clientListChanged = true;
                                    // Note that we removed some clients.
                                }

                                //if Configuration Changed
                                if (IxledorNOWService.changedConfiguration)
                                {
                                    clientListChanged = true;
                                    // Note that the configuration has changed.
                                }
                                // The flag is cleared on every client refresh, whether or not it
                                // was set, so one configuration change leads to at most one save.
                                IxledorNOWService.changedConfiguration = false;

                                if (clientListChanged)
                                {
                                    // Saved only when the refresh, the shrink or a configuration
                                    // change reported something, for example one client having
                                    // dropped out.
                                    SettingsPersistence.SaveSettings();
                                }
                            }

                            // On step 0, a RUNNING power state with sharing enabled keeps the
                            // machine awake, and the matching else branch allows sleep when
                            // sharing is off.
                            if (doPowerManagement && PowerStateManager.CurrentState == PowerManagementState.RUNNING)
                                PowerStateManager.PreventSleep();
                        }
                        else
                        {
                            if (doPowerManagement && PowerStateManager.CurrentState == PowerManagementState.RUNNING)
                                PowerStateManager.AllowSleep();
                        }

                        // This auto-restart runs only on Windows 7 or later, and only for ADHOC
                        // mode that is configured to run but is currently disabled.
                        if (doAutoDisable && Ixledor.Library.OS.IsAtLeastWin7())
                        {
                            try
                            {
                                HotspotSettings settings = IxledorNOWService.GetSettings();
                                //if AP is configured to run and it is NDIS6 and status is STOPPED
                                if (settings.ConfiguredToRun && settings.currentAPMode.mode == SharingType.ADHOC &&
                                    IxledorNOWService.GetSharingStatus() == SharingStatus.Disabled)
                                {
                                    IxledorNOWService.RetryStart(false);
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Error("SharingManage > AutoDisableNDIS6WiFi", ex);
                            }
                        }
                        // Detect drivers that are missing from virtual wifi adapter.
                        if (doShutdownDriver)
                        {
                            // Declared outside the try so that finally can dispose it. The catch
                            // around Dispose absorbs any failure there, including when
                            // construction failed and the variable is still null.
                            WlanClient driverClient = null;
                            try
                            {
                                driverClient = new WlanClient();
                                HotspotSettings driverSettings = IxledorNOWService.GetSettings();

                                // Each interface gets its own try, so an error on one interface is
                                // logged and the remaining interfaces are still checked.
                                foreach (WlanClient.WlanInterface wlanInterface in driverClient.Interfaces)
                                {
                                    try
                                    {
                                        Boolean isHotspotAdapter = HotspotManager.IsConnectedToHotspot(wlanInterface);

                                        //Check InterfaceGUIDs match
                                        if (Ixledor.Library.Comparators.CompareGuidStrings(driverSettings.currentAPGuid, wlanInterface.InterfaceGuid.ToString()))
                                        {
                                            // Driver is missing and we have not elected to stop attempting to run. kill the driver if it is up.
                                            if (!driverSettings.ConfiguredToRun && isHotspotAdapter)
                                            {
                                                // The configured interface is torn down only when
                                                // the service is no longer configured to run and the
                                                // interface is still a hotspot: it is disconnected,
                                                // the internal profile is deleted and the BSS type
                                                // is reset to Any.
                                                Logger.Debug("driverMissing");
                                                wlanInterface.Disconnect();
                                                wlanInterface.DeleteProfile(IxledorNOWService.internalWifiName);
                                                wlanInterface.BssType = NativeWifi.Wlan.Dot11BssType.Any;
                                            }
                                            else if (driverSettings.ConfiguredToRun && driverSettings.currentAPMode.mode == SharingType.ADHOC &&
                                                IxledorNOWService.GetSharingStatus() == SharingStatus.Disabled)
                                            {
                                                // Attempt to restart
                                                IxledorNOWService.RetryStart(false);
                                            }

                                        }
                                        //not the current interface 
                                        //cleanup old device guids
                                        else if (isHotspotAdapter) //if it's a driver
                                        {
                                            // Any other interface that is still a hotspot is taken
                                            // to belong to an earlier adapter GUID and is torn
                                            // down in the same three steps.
                                            Logger.Debug("driverExists other");
                                            wlanInterface.Disconnect();
                                            wlanInterface.DeleteProfile(IxledorNOWService.internalWifiName);
                                            wlanInterface.BssType = NativeWifi.Wlan.Dot11BssType.Any;
                                        }

                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Error("Driver Checking error on iteration", ex);
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                Logger.Error("Driver Check error", ex);
                            }
                            finally
                            {
                                try
                                {
                                    driverClient.Dispose();
                                    driverClient = null;
                                }
                                catch (Exception)
                                {
                                    driverClient = null;
                                }
                            }
                        }

                        // Restart ethernet sharing if it is configured to run but stopped
                        if (doCheckForPhysicalAdapter)
                        {
                            try
                            {
                                HotspotSettings settings = IxledorNOWService.GetSettings();
                                // The Ethernet counterpart of the step 0 ADHOC restart. It runs on
                                // step 4 and has no Windows version check.
                                if (settings.ConfiguredToRun && settings.currentAPMode.mode == SharingType.ETHER && IxledorNOWService.GetSharingStatus() == SharingStatus.Disabled)
                                {
                                    IxledorNOWService.RetryStart(false);
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Error("Physical Adapter Check error", ex);
                            }
                        }

                        if (doCheckTethering)
                        {
                            // When the sharing adapter itself is found on a DHCP network, Ethernet
                            // sharing is stopped. ConfiguredToRun stays true, so on a later step 4
                            // the restart check calls RetryStart if sharing is still disabled.
                            if (IxledorNOWService.GetSharingStatus() == SharingStatus.Enabled &&
                                IxledorNOWService.GetSettings().currentAPMode.mode == SharingType.ETHER &&
                                Ixledor.Library.Network.Adapter.Information.IsInterfaceOnDhcpNetwork(IxledorNOWService.GetSettings().currentAPGuid))
                            {
                                IxledorNOWService.Stop();
                            }
                        }

                        // Shut off Wifi, because internet is now available on the Ethernet Interface.
                        if (doShutoffWifi && IxledorNOWService.GetSharingStatus() == SharingStatus.Enabled && SettingsApplier.ShouldStop())
                        {
                            Logger.Debug("internet is now available on the Ethernet Interface, stopping sharing");
                            // ConfiguredToRun is cleared before Stop because the restart checks
                            // require it to be true, so sharing is not started again on a later
                            // pass.
                            IxledorNOWService.GetSettings().ConfiguredToRun = false;
                            IxledorNOWService.Stop();
                        }

                        // If sharing and license check
                        if (doLicenseCheck && IxledorNOWService.GetSharingStatus() == SharingStatus.Enabled &&
                            !HotspotLicense.getInstance().allow(14))
                        {
                            // The trial limit applies only when license permission 14 is absent. A
                            // missing or unparseable TrialLimitMinutes leaves the limit at 0,
                            // which turns the limit off.
                            uint trialLimitInMin = 0;
                            uint.TryParse(Ixledor.SettingsRepository.Controller.Instance.Get("HotspotDataPlanSettings", "TrialLimitMinutes"), out trialLimitInMin);

                            long ticksLapsed = IxledorNOWService.GetLastStartTicks();
                            // Time since the last start, in ticks of 100 ns. For example, with a
                            // limit of 60 and a start 61 minutes ago, TotalMinutes is about 61,
                            // which meets the limit, so sharing stops.
                            long ticks = DateTime.Now.Ticks - ticksLapsed;
                            TimeSpan sharingDuration = new TimeSpan(ticks);

                            if (trialLimitInMin > 0 && sharingDuration.TotalMinutes >= trialLimitInMin)
                            {

                                Logger.Debug("sharing has been enabled for " + sharingDuration.TotalMinutes + " but trial is only " + trialLimitInMin);
                                // Cleared for the same reason as in the wifi shutoff: it keeps the
                                // restart checks from starting sharing again once the trial has
                                // run out.
                                IxledorNOWService.GetSettings().ConfiguredToRun = false;
                                IxledorNOWService.Stop();
                            }
                        }
                    }
                    else
                    {
                        //we may have been doing power management but are now configuring
                        if (doPowerManagement && PowerStateManager.CurrentState == PowerManagementState.RUNNING)
                            PowerStateManager.AllowSleep();
                    }

                    //plugin status check
                    try
                    {
                        // Runs on step 1 even when the service is configuring or sharing is off. A
                        // StatusCheck failure in one plugin is logged and the other plugins are
                        // still checked.
                        if (doPluginStatusCheck)
                        {
                            // Get List of Start/Stop Plugins
                            AvailablePlugins plugins = PluginHost.GetInstance().GetStartStopPlugins();

                            // Loop through all available plugins to retrieve their individual status
                            foreach (AvailablePlugin plugin in plugins)
                            {
                                // Call any Start/Stop Plugin Instances to retrieve and update their status.
                                IStartStopPlugin startStopPlugin = plugin.Instance as IStartStopPlugin;
                                // Instances that do not implement IStartStopPlugin are skipped
                                // quietly.
                                if (startStopPlugin != null)
                                {
                                    try
                                    {
                                        startStopPlugin.StatusCheck();
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Error("Plugin.StatusCheck Error><" + startStopPlugin.Name, ex);
                                    }

                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Plugins.StatusCheck Error>", ex);
                    }

                    try
                    {
                        if (!System.Diagnostics.Debugger.IsAttached)
                            IsDebuggerPresent();
                    }
                    catch (Exception) { } // e.g. no framework version w/ this method

                }

                // Sleep remainder of 5 seconds.
                DateTime loopEnd = DateTime.Now;
                // If the clock moved backwards during the pass, the pass does not sleep at all and
                // the next pass starts at once.
                bool clockWentBackwards = loopEnd.CompareTo(loopStart) < 0;
                if (!clockWentBackwards)
                {
                    TimeSpan elapsed = loopEnd.Subtract(loopStart);
                    // Pads each pass to five seconds. A pass that took 1.2 s sleeps (5 - 1.2) *
                    // 1000 = 3800 ms, and a pass that took 5 s or more does not sleep.
                    if (elapsed.TotalSeconds < 5)
                    {
                        System.Threading.Thread.Sleep((int)((5 - elapsed.TotalSeconds) * 1000));
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends only the current pass, which then also skips its sleep. The
                // loop goes on for as long as running is true.
                Logger.Fatal("Error in BackgroundLoopThread.", ex);
            }
        }
        wlanClient.Dispose();
    }
    /// <summary>
    /// This starts a background worker from DhcpCheckState at most once per interval. The
    /// interval defaults to 10080 minutes and can be overridden by the "checkForOnDHCP" setting.
    /// </summary>
    private static void checkForOnDHCP()
    {
        string value;
        System.Threading.Thread worker; //new thread

        DhcpCheckState state = new DhcpCheckState();
        // 10080 minutes is seven days, which is the interval used when the setting is absent.
        state.IntervalMinutes = 10080;

        // Read on every call, so a changed setting takes effect on the next step 0. An unparseable
        // value makes TryParse write 0, and the worker then starts on every call.
        value = Ixledor.SettingsRepository.Controller.Instance.Get("BrimeRaaemon", "checkForOnDHCP"); // may beNULL if missing.
        if (value != null)
        {
            int.TryParse(value, out state.IntervalMinutes);
        }

        // The timestamp is taken before the worker starts, so the next interval counts from the
        // launch, not from when the worker finishes.
        if (DateTime.Now.Subtract(lastDhcpCheck).TotalMinutes > state.IntervalMinutes)
        {
            lastDhcpCheck = System.DateTime.Now;

            //new Thread                
            worker = new System.Threading.Thread(state.Run);
            worker.Name = "IxledorService.CheckForOnDHCP()";
            worker.IsBackground = true;
            worker.Start();

        }
    }

    private static void CheckForAdapterBouncing()
    {
        string value;
        System.Threading.Thread worker; //new thread

        DailyTaskState state = new DailyTaskState();
        // 86400 seconds is one day, which is the interval used when the setting is absent.
        state.IntervalSeconds = 86400;


        value = Ixledor.SettingsRepository.Controller.Instance.Get("BrimeRaaemon", "CheckForAdapterBouncing"); // may beNULL if missing.
        if (value != null)
        {
            // As with the DHCP check, an unparseable value makes TryParse write 0, so the worker
            // starts on every step 0.
            int.TryParse(value, out state.IntervalSeconds);
        }

        // Compared in seconds, unlike the DHCP check, which counts in minutes.
        if (DateTime.Now.Subtract(lastAdapterBouncingCheck).TotalSeconds > state.IntervalSeconds)
        {
            lastAdapterBouncingCheck = System.DateTime.Now;

            //new Thread                
            worker = new System.Threading.Thread(state.Run);
            worker.Name = "IxledorService.CheckForAdapterBouncing()";
            worker.IsBackground = true;
            worker.Start();

        }
    }

    private sealed partial class DhcpCheckState
    {
        /// <summary>
        /// Set by checkForOnDHCP before the worker starts; each call builds a new instance.
        /// </summary>
        public int IntervalMinutes;
    }

    private sealed partial class DailyTaskState
    {
        /// <summary>
        /// Set by CheckForAdapterBouncing before the worker starts; each call builds a new
        /// instance.
        /// </summary>
        public int IntervalSeconds;
    }
}
