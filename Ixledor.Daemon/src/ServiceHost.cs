using Ixledor;
using Ixledor.Branding;
using Ixledor.Daemon;
using Ixledor.Hotspot.Licensing;
using Ixledor.Licensing;
using Ixledor.Plugin;
using IxledorTheme;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Management;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using Ixledor.Library;
using NativeWifi;

internal sealed class ServiceHost : ServiceBase
{
    protected static readonly ILog Logger =
      LogManager.GetLogger(typeof(ServiceHost));

    private static ThreadStart workerStart;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int IsDebuggerPresent();

    public ServiceHost()
    {
        // The service exits at once when a managed or native debugger is detected.
        if (System.Diagnostics.Debugger.IsAttached || IsDebuggerPresent() == 1)
        {
            Environment.Exit(0);
        }
        Logger.Debug("Constructor Enter");
        // The NAT library is initialised before anything else in the service uses it;
        // ShutdownService closes it again with NatClose.
        Ixledor.NAT.General.NatInit();

        // Set default theme (must be done before any branding classes are used)
        ThemeFactory.SetDefaultTheme(new IxledorTheme.Theme());
        Logger.Debug("Constructor Exit");
    }

    /// <summary>
    /// Private Static reference to self.
    /// </summary>
    private static ServiceHost instance = null;

    private static TelemetryService worker = null;

    /// <summary>
    /// True if this service is in shutdown mode.
    /// </summary>
    public static Boolean ShuttingDown = false;

    /// <summary>
    /// When the service starts.  Perform service initialization in thread so it is not killed by the
    /// SCM for not starting on time.
    /// </summary>
    /// <param name="args"></param>
    protected override void OnStart(String[] args)
    {
        // The work is done inline, and Launch calls this directly rather than through the SCM.
        Logger.Info("OnStart");

        // Ensure files/folders are created
        if (!Directory.Exists(Directories.Cache(BuildVersion.ProductTag)))
        {
            Directory.CreateDirectory(Directories.Cache(BuildVersion.ProductTag));
        }

        if (!Directory.Exists(Directories.Control(BuildVersion.ProductTag)))
        {
            Directory.CreateDirectory(Directories.Control(BuildVersion.ProductTag));
        }

        if (!Directory.Exists(Directories.Logs(BuildVersion.ProductTag)))
        {
            Directory.CreateDirectory(Directories.Logs(BuildVersion.ProductTag));
        }

        if (!Directory.Exists(Directories.Settings(BuildVersion.ProductTag)))
        {
            Directory.CreateDirectory(Directories.Settings(BuildVersion.ProductTag));
        }

        //if killme exists then whack it
        try
        {
            // A leftover killme file is deleted before the watcher starts. The watcher reacts only
            // to Created events, so a stale file would otherwise never trigger and could block a
            // new request.
            File.Delete(Directories.Control(BuildVersion.ProductTag) + IxledorNOWService.COMMAND_KILLME);
        }
        catch (Exception) {/* Nothing to do, so just continue */}

        //File Watcher for done
        try
        {
            // The watchers are kept only in local variables. Their event subscriptions are the
            // only thing tying them to the process.
            FileSystemWatcher killWatcher = new FileSystemWatcher();
            killWatcher.Path = Directories.Control(BuildVersion.ProductTag);

            killWatcher.Filter = IxledorNOWService.COMMAND_KILLME;
            killWatcher.Created += new FileSystemEventHandler(OnControlFileCreated);
            killWatcher.EnableRaisingEvents = true;

            Logger.Debug("FileSystemWatcher Start");
        }
        catch (Exception ex)
        {
            Logger.Error("Error > FileSystemWatcher", ex);
        }


        //if suspendcommand exists then whack it
        try
        {
            // A leftover suspend file is deleted before the watcher starts. Creating the file
            // later suspends the service and deleting it resumes, so a stale file would make the
            // two states disagree.
            File.Delete(Directories.Control(BuildVersion.ProductTag) + IxledorNOWService.COMMAND_SUSPENDME);
        }
        catch (Exception) {/* Nothing to do, so just continue */}

        //File Watcher for suspend and resume
        try
        {
            FileSystemWatcher suspendWatcher = new FileSystemWatcher();
            suspendWatcher.Path = Directories.Control(BuildVersion.ProductTag);

            suspendWatcher.Filter = IxledorNOWService.COMMAND_SUSPENDME;
            suspendWatcher.Created += new FileSystemEventHandler(OnSuspend);
            suspendWatcher.Deleted += new FileSystemEventHandler(OnResume);

            suspendWatcher.EnableRaisingEvents = true;

            Logger.Debug("FileSystemWatcher Start");
        }
        catch (Exception ex)
        {
            Logger.Error("Error > FileSystemWatcher", ex);
        }

        //remove stale entries from the hosts file
        try
        {
            String hostsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System) + @"\drivers\etc\hosts";

            // Every hosts line containing "ixledorhost", compared case-insensitively, is removed.
            // The file is rewritten only if at least one such line was found, and any error leaves
            // the file untouched.
            String[] hostsLines = System.IO.File.ReadAllLines(hostsPath);

            System.Collections.Generic.List<String> keptLines = new System.Collections.Generic.List<String>();

            Boolean foundEntry = false;

            foreach (String line in hostsLines)
            {
                if (line.ToLower().Contains("ixledorhost"))
                {
                    foundEntry = true;
                }
                else
                {
                    keptLines.Add(line);
                }
            }

            if (foundEntry)
            {
                System.IO.File.WriteAllLines(hostsPath, keptLines.ToArray());
            }
        }
        catch (Exception) { }

        {
            //Set a callback with the driver library
            Ixledor.NAT.Interfaces.AdapterListCallback adapterCallback = new Ixledor.NAT.Interfaces.AdapterListCallback(IxledorNOWService.networkEventCallback);
            // Adapter list changes reported by the driver library are routed to
            // IxledorNOWService.networkEventCallback.
            Ixledor.NAT.Interfaces.SetAdapterListChangeCallback(adapterCallback);
        }

        AdapterPowerController.DeleteCacheFiles();
        // The handlers are registered before InstallLicense runs, so any later license or
        // subscription change re-runs the license checks.
        LicenseManager.LicenseChanged += new LicenseManager.LicenseChangeEvent(this.OnLicenseChanged);
        Subscription.SubscriptionChanged += new Subscription.SubscriptionChangeEvent(this.OnSubscriptionChanged);

        //get the system UUID that will be used during telemetry
        String systemUuid = SystemFunctions.FetchSystemUUID();
        // Write it in case we can't read it from a driver.
        if (!systemUuid.Equals("invalid"))
        {
            Registry.WriteString(Microsoft.Win32.RegistryHive.LocalMachine, "SOFTWARE\\" + BuildVersion.ProductTag, "SystemUUID", systemUuid);
        }

        InstallLicense();
        Console.WriteLine("IxledorService before TelemetryService");

        //telemetry service                
        if (workerStart == null)
        {
            workerStart = new ThreadStart(RunWorker);
        }

        worker = new TelemetryService();
        Thread workerThread = new Thread(workerStart);
        workerThread.IsBackground = true;
        workerThread.Start();
        Logger.Debug("After Thread.Start");

        //plugins start
        try
        {
            AvailablePlugins startStopPlugins = PluginHost.GetInstance().GetStartStopPlugins();

            foreach (AvailablePlugin plugin in startStopPlugins)
            {
                // Plugins that do not implement IStartStopPlugin are skipped. Any exception stops
                // the remaining plugins from starting and is logged without details.
                if (typeof(Ixledor.Plugin.IStartStopPlugin).IsAssignableFrom(plugin.Instance.GetType()))
                {
                    (plugin.Instance as Ixledor.Plugin.IStartStopPlugin).Start();
                }
            }
        }
        catch (Exception)
        {
            Logger.Error("Plugins not started");
        }
        Logger.Debug("After plugins Started");

        // Start Comms Server
        List<KeyValuePair<String, Ixledor.Plugin.Comms.ICommsHandler>> commsSections = new List<KeyValuePair<string, Ixledor.Plugin.Comms.ICommsHandler>>();

        //creating service
        try
        {
            // The service's own section is added first, ahead of any sections that plugins
            // contribute.
            commsSections.Add(new KeyValuePair<String, Ixledor.Plugin.Comms.ICommsHandler>("IxledorService", new NatCommsHandler()));
        }
        catch (Exception ex)
        {
            Logger.Error("BPlugins.GetCommsSections()", ex);
        }

        // Loop through Plugins
        try
        {
            Logger.Debug("AvailablePlugins adn = PluginService.GetInstance().GetAvailablePlugins();");
            AvailablePlugins commsPlugins = PluginHost.GetInstance().GetCommsPlugins();

            foreach (AvailablePlugin plugin in commsPlugins)
            {
                // Loop through the Associated Comms Sections
                foreach (KeyValuePair<String, Ixledor.Plugin.Comms.ICommsHandler> section in (plugin.Instance as Ixledor.Plugin.Comms.ICommsPlugin).GetCommsSections())
                {
                    // Append the Comms Section
                    commsSections.Add(section);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error("BPlugins.GetCommsSections()", ex);
        }

        try
        {
            Ixledor.Plugin.Comms.Server.StartServer(commsSections);
        }
        catch (Exception ex)
        {
            Logger.Error("CommServer.StartServer()", ex);
        }

        //start config service               
        try
        {
            Logger.Info("ServerConfig.StartConfig()");
            ServerConfig.StartConfig();
        }
        catch (Exception ex)
        {
            Logger.Error("ServerConfig.StartConfig()", ex);
        }

        //start service
        Logger.Info("IxledorService()");
    }

    /// <summary>
    /// An installed license is loaded only if one exists. The license state is published to the
    /// registry either way.
    /// </summary>
    private static void InstallLicense()
    {
        // Get existing license & install it if it exists
        string license, key;
        if (LicenseManager.GetLicense(out license, out key))
        {
            HotspotLicense licensedata = HotspotLicense.getInstance();
            licensedata.useLicense(key, license);
        }

        PublishLicenseState();
    }

    private static void PublishLicenseState()
    {
        // Update the copy in the registry so that ConnectUI can see it
        Registry.WriteDword(Microsoft.Win32.RegistryHive.LocalMachine, "SOFTWARE\\" + BuildVersion.ProductTag, "License", (Int32)HotspotLicense.getInstance().GetLicenseState());
    }

    /// <summary>
    /// OnStop the service
    /// </summary>
    protected override void OnStop()
    {
        Logger.Info("OnStop");
        ShutdownService();
        Logger.Info("OnStop Exit");
    }

    protected override void OnShutdown()
    {
        Logger.Info("OnShutdown");
        ShutdownService();
        Logger.Info("OnShutdown Exit");
    }

    /// <summary>
    /// Client data is saved before ShuttingDown is set and the loop is stopped. Stopping the loop
    /// joins its thread, so no pass is still running when the NAT library and plugins are torn
    /// down.
    /// </summary>
    private static void ShutdownService()
    {
        //termination
        try
        {
            IxledorNOWService.SaveClientData();
        }
        catch (Exception ex)
        {
            Logger.Error("Final Potty", ex);
        }
        ShuttingDown = true;

        //stop the ixledor service loop
        MaintenanceScheduler.Stop();

        if (worker != null)
        {
            worker.Stop();
        }

        //now also close the driver library
        Ixledor.NAT.General.NatClose();

        // Stop any plugins
        Logger.Debug("Stopping Plugins");
        try
        {
            AvailablePlugins startStopPlugins = PluginHost.GetInstance().GetStartStopPlugins();

            foreach (AvailablePlugin plugin in startStopPlugins)
            {
                if (typeof(Ixledor.Plugin.IStartStopPlugin).IsAssignableFrom(plugin.Instance.GetType()))
                {
                    (plugin.Instance as Ixledor.Plugin.IStartStopPlugin).Stop();
                }
            }
        }
        catch (Exception)
        {
            Logger.Error("Failed to stop plugins");
        }
        Logger.Debug("Plugins Stopped");

        // Finally, destroy all instances
        Logger.Debug("Destroying Instances");
        try
        {
            PluginHost.GetInstance().UnloadPlugins();
        }
        catch (Exception)
        {
            Logger.Error("Error when trying to destroy plugins");
        }
    }

    internal static void Launch()
    {
        Logger.Debug("Constructor");
        try
        {
            // A non-zero result aborts the launch before the service is constructed.
            int result = NativeMethods.CoInitializeSecurity(IntPtr.Zero, -1, IntPtr.Zero, IntPtr.Zero, NativeMethods.RpcAuthnLevel.None, NativeMethods.RpcImpLevel.Impersonate,
                IntPtr.Zero, NativeMethods.EoAuthnCap.None, IntPtr.Zero);
            if (result != 0)
            {
                Console.WriteLine("Could not set timer specifications");
                return;
            }

            //Actually run the service
            instance = new ServiceHost();
            instance.OnStart(new string[] { });

            // This keeps the process alive with a message loop. All the work runs on background
            // threads and file-watcher callbacks.
            System.Windows.Forms.Application.Run();
        }
        catch (Exception e)
        {
            //Catch all
            try
            {
                Logger.Fatal("Main", e);
            }
            catch (Exception) { } //Nothing to do, allow exception to fall through to app exit.
            System.Windows.Forms.Application.Exit();
        }
    }

    /// <summary>
    /// Looks for killme file and immediately ends process
    /// </summary>
    /// <param name="source"></param>
    /// <param name="e"></param>
    public static void OnControlFileCreated(Object source, FileSystemEventArgs e)
    {
        Logger.Debug("KilMe");
        try
        {
            // The delete is tried up to 6 times, 3 seconds apart, then it carries on anyway. A
            // file that stays in place does not re-fire, because the watcher listens only for
            // Created events.
            int attempts = 0;
            while (true)
            {
                try
                {
                    File.Delete(Directories.Control(BuildVersion.ProductTag) + IxledorNOWService.COMMAND_KILLME);
                    break;
                }
                catch (Exception)
                {
                    attempts++;
                    if (attempts > 5)
                    {
                        break;
                    }
                    Thread.Sleep(3000);
                }
            }


            Logger.Debug("OnStop");

            ShutdownService();

            //power down drivers and whack service
            Environment.Exit(0);

            Logger.Debug("Done");
        }
        catch (Exception ex)
        {
            Logger.Error("Error OnStop", ex);
        }
    }

    public static void OnSuspend(Object source, FileSystemEventArgs e)
    {
        Logger.Debug("Suspend");

        try
        {
            Logger.Debug("SuspendRunCmd");
            // The flag is set first so the maintenance loop stops its slot work before the mobile
            // broadband service and dial-up connections are stopped.
            IxledorNOWService.suspending = true;


            if (OS.IsAtLeastWin7())
            {
                String output;
                Commands.ExecuteCommand("net stop WwanSvc", out output);
                Commands.ExecuteCommand("rasdial /disconnect", out output);
            }

            AdapterPowerController.InitializeState();
        }
        catch (Exception ex)
        {
            Logger.Error("Error Suspending", ex);
        }

        Logger.Debug("Done");
    }

    public static void OnResume(Object source, FileSystemEventArgs e)
    {
        Logger.Debug("Resume");

        try
        {
            Logger.Debug("ResmueRunCmd");

            //flip the flag
            IxledorNOWService.suspending = false;

            //record the wake time
            IxledorNOWService.daemonLastSleepWake = DateTime.Now;
            // The start-attempt counter is reset so the retry limits count from the wake time.
            IxledorNOWService.apStartAttemptsSinceLastSleepWake = 0;

            AdapterPowerController.ClearPowerState();

            HotspotSettings settings = IxledorNOWService.GetSettings();

            // The hotspot is reloaded only for ADHOC mode configured to run, and only when the
            // last start did not fail. Otherwise the loop's retry logic handles it.
            if (IxledorNOWService.SuccessiveFailedStarts == 0)
            {
                if (settings.ConfiguredToRun && settings.currentAPMode.mode == Ixledor.Daemon.SharingType.ADHOC)
                {
                    IxledorNOWService.ReloadWith(settings);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Error OnStop", ex);
        }
    }

    /// <summary>
    /// Trigger license check on the service.
    /// </summary>
    private void OnSubscriptionChanged()
    {
        Logger.Debug("LicenseChanged");
        RefreshLicensing();
    }

    /// <summary>
    /// Trigger license check on the service.
    /// </summary>
    private void OnLicenseChanged(String license, String key)
    {
        Logger.Debug("LicenseChanged");
        RefreshLicensing();
    }

    /// <summary>
    /// Force re-evaluation of the license
    /// </summary>
    public static void RefreshLicensing()
    {
        // The order matters: the license is installed and published first, so the restriction
        // checks and the release check read the new license.
        InstallLicense();
        EnforceLicenseRestrictions();
        RemoveAutoCreateFile();
    }

    private static void RemoveAutoCreateFile()
    {
        HotspotLicense hotspotLicense = HotspotLicense.getInstance();
        if (hotspotLicense.getRelease() != 1)
        {
            // Remove auto create instructions
            String autoCreateFile = BuildVersion.ProductTag + ".ini";
            if (File.Exists(Directories.Cache(Ixledor.BuildProps.Props.ProductTag) + autoCreateFile))
            {
                File.Delete(Directories.Cache(Ixledor.BuildProps.Props.ProductTag) + autoCreateFile);
            }
        }
    }

    private static void EnforceLicenseRestrictions()
    {
        //check for hosting when unlicensed
        HotspotSettings settings = IxledorNOWService.GetSettings();
        bool mustStop = false;

        // Without permission 4, the SSID must begin with a prefix. The prefix is "Ixledor-" or, if
        // the theme supplies one, its SsidExtension when that is at least 5 characters long, with
        // "-" appended if it is missing.
        if (!HotspotLicense.getInstance().allow(4))
        {
            //verify ssid extension
            String ssidPrefix = "Ixledor-";
            if (!string.IsNullOrEmpty(((IxledorTheme.Theme)ThemeProvider.GetCurrentTheme()).SsidExtension) && ((IxledorTheme.Theme)ThemeProvider.GetCurrentTheme()).SsidExtension.Length >= 5)
            {
                ssidPrefix = ((IxledorTheme.Theme)ThemeProvider.GetCurrentTheme()).SsidExtension;
                if (ssidPrefix[ssidPrefix.Length - 1] != '-')
                {
                    ssidPrefix = ssidPrefix + '-';
                }
            }

            //check the ssid
            if (!settings.ssid.StartsWith(ssidPrefix))
            {
                mustStop = true;
            }
        }

        if (!HotspotLicense.getInstance().allow(2) &&
            settings.internetGuid.Equals("wired"))
        {
            mustStop = true;
        }

        if (!HotspotLicense.getInstance().allow(9) &&
            settings.currentAPMode.mode == SharingType.ETHER)
        {
            mustStop = true;
        }

        if (!HotspotLicense.getInstance().allow(13) &&
            !String.IsNullOrWhiteSpace(IpAddressPicker.GetStaticRange()))
        {
            mustStop = true;
        }

        // Only a configured hotspot is stopped. ConfiguredToRun itself is not cleared here.
        if (mustStop && settings.ConfiguredToRun)
        {
            IxledorNOWService.Stop();
        }
    }

    private static void RunWorker()
    {
        // The worker field is assigned before this thread starts, so ShutdownService always sees it.
        Console.WriteLine("IxledorService worker starting");
        worker.Run();
    }
}
