/*
 * Plugs the Switchboard virtual adapter into the host's adapter sharing: it reports matching
 * network adapters, prepares the local Switchboard service before startup and watches its login
 * afterwards. Every service call goes through an XML-RPC proxy that Proxy.GetProxyFor builds
 * against the local "RPC2" endpoint. PreStartup switches the role to hub and runs the check,
 * set-role and login sequence. PostStartup starts a background monitor that sets the shouldStop
 * flag the host reads through ShouldStop, PreShutdown ends that monitor loop, and PostShutdown
 * logs out. Failures are caught, logged through the host and described in lastError for
 * GetLastError.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading;
using CookComputing.XmlRpc;
using log4net;
using Ixledor.Warps;
using Ixledor.Plugin;
using Ixledor.Plugin.Settings;
using Ixledor.Switchboard.Properties;

namespace Ixledor.Switchboard
{
    public class InterfacePlugin : IShareablePlugin, IServerPlugin
    {
        /// <summary>
        /// Holds "client" or "hub". configurationCorrect and SetRole compare it with the service's
        /// role string, and PostStartup uses it to decide whether to start the monitor.
        /// </summary>
        protected string role;
        
        protected string name = "Switchboard Login Settings";
        protected string description = "Switchboard Wrapper";
        protected string author = "Ixledor";
        protected string version = "1.0.0";
        protected Guid guid = new Guid("5d668d6e-eb88-4358-b42f-037808e82815");

        /// <summary>
        /// Message for the last failed step, read back through GetLastError. It is not cleared on
        /// success, so an older message stays after a later step succeeds.
        /// </summary>
        protected string lastError = null;

        protected IServerPluginHost host;

        /// <summary>
        /// Written by the monitor thread and read by ShouldStop; it becomes true after three
        /// consecutive not-logged-in readings.
        /// </summary>
        protected Boolean shouldStop = false;

        /// <summary>
        /// Loop condition for the monitor thread. PreShutdown clears it, and the thread leaves the
        /// loop once its current sleep ends.
        /// </summary>
        protected Boolean monitorRun = false;
        private Thread monitorThread;

        private static readonly ILog log = LogManager.GetLogger(typeof(InterfacePlugin));

        protected Boolean isOkToPause = true;

        protected ISwitchboardCallsProxy proxy = Proxy.GetProxyFor<ISwitchboardCallsProxy>("RPC2");

        /// <summary>
        /// Starts in the client role and not pausable; PreStartup is the only method here that
        /// changes the role, to hub.
        /// </summary>
        public InterfacePlugin()
        {
            this.role = "client";
            this.isOkToPause = false;
        }

        public Guid GUID { get { return this.guid; } }

        public string Description{ get { return this.description; } }

        public string Author{ get { return this.author; } }

        public IServerPluginHost Host{ get { return this.host; } set { this.host = value; } }

        public string Name{ get { return this.name; } }

        public string Version{ get { return this.version; } }

        public void Initialize()
        {
        }

        public void Dispose()
        {
        }

        public void SettingChanged(PluginSetting setting)
        {
        }

        /// <summary>
        /// Returns isOkToPause, which the constructor sets to false.
        /// </summary>
        public Boolean IsOkToPause(PluggableAdapter adapter)
        {
            return this.isOkToPause;
        }    
        public Boolean ShouldStop()
        {
            return this.shouldStop;
        }

        public void OnIdle(PluggableAdapter adapter, Boolean isIdle)
        {
        }

        public void OnClientConnect(PluggableAdapter adapter, Int32 numConnectedClients)
        {
        }

        void IShareablePlugin.OnHasInternet(Boolean hasInternet)
        {
            // The service takes the flag as the string "yes" or "no", and exceptions from the call
            // are not caught here.
            proxy.SetHasInternet(hasInternet ? "yes" : "no");
        }

        Boolean IShareablePlugin.PreStartup(PluggableAdapter adapter)
        {
            // The role must be set before startupRoutine runs, because configurationCorrect and
            // SetRole compare the service's role against it.
            this.role = "hub";
            return this.startupRoutine(adapter);
        }

        /// <summary>
        /// Returns true at once when the service already matches. Otherwise it sets the role, logs
        /// in and, for a client, connects to a hub, stopping with false at the first step that
        /// fails.
        /// </summary>
        private Boolean startupRoutine(PluggableAdapter adapter)
        {
            /*
             * If already in the correct mode
             */
            if (configurationCorrect())
            {
                return true;
            }

            /*
             * Set role variable (hub/client) in switchboard
             * */

            if (!this.SetRole())
            {
                return false;
            }
            /*
             * Login to Switchboard Authentication
             * */
            if (!this.Login())
            {
                return false;
            }
            /*
             * Make connection dependings on role
             * */
            if ("client".Equals(this.role))
            {
                if (!connectToHub())
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True only if a server is set, the service role equals this.role and the login state
        /// counts as logged in; string != compares contents here. Any exception is logged and gives
        /// false, which sends startupRoutine on to the full set-up.
        /// </summary>
        private Boolean configurationCorrect()
        {
            try
            {
                String currentHub = proxy.GetServer();
                if (String.IsNullOrEmpty(currentHub))
                {
                    this.Host.LogDebug(this, "configurationCorrect: no server set");
                    return false;
                }
                /*
                 * Check role set correctly
                 * Check if login correct
                 * */
                String currentRole = proxy.GetRole();
                this.Host.LogDebug(this, "configurationCorrect: current role = "+currentRole);
                if (currentRole != this.role)
                {
                    this.Host.LogDebug(this, "configurationCorrect: incorrect role");
                    return false;
                }
                if (!isCurrentlyLoggedIn())
                {
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                this.Host.LogError(this, "configurationCorrect", e);
                return false;
            }
        }

        /// <summary>
        /// States 2 and 4 or above count as logged in, while 0, 1, 3 and negative states do not.
        /// Exceptions from GetState pass to the caller.
        /// </summary>
        private Boolean isCurrentlyLoggedIn()
        {
            int state = this.proxy.GetState();
            
            if (state == 2 || state >= 4)
            {
                return true;
            }

            return false;
        }

        protected Boolean connectToHub()
        {
            this.lastError = "Not implemented";
            return false;
        }

        /// <summary>
        /// Skips the service call when already logged in, and returns only loginSuccessful. For a
        /// client, the roster wait below can run out after about five seconds with an empty roster,
        /// and the result is still true.
        /// </summary>
        private Boolean Login()
        {
            try
            {
                if (this.isCurrentlyLoggedIn())
                {
                    return true;
                }

                this.Host.LogDebug(this, "Login: logging in");
                // The returned code is only logged; the polling below decides success.
                int loginResult = this.proxy.Login();
                this.Host.LogDebug(this, "Login: loginResult = " + loginResult);

                try
                {
                    int timeOut = 5000; /* Five seconds */
                    int pollInterval = 500; /* 500 ms */
                    Boolean loginSuccessful = false;

                    // Polls 10 times, 500 ms apart, for about five seconds in total, waiting for a
                    // logged-in state as isCurrentlyLoggedIn judges it (2, or 4 or more).
                    for (int time = 0; time < timeOut; time = time + pollInterval)
                    {
                        if (this.isCurrentlyLoggedIn())
                        {
                            this.Host.LogDebug(this, "Login: login successful");
                            loginSuccessful = true;
                            break;
                        }
                        Thread.Sleep(pollInterval);
                    }
                    if (loginSuccessful)
                    {
                        // wait until we connect to a hub (if we're a client)
                        if (role == "client")
                        {
                            // Makes up to ten checks, 500 ms apart, for a non-empty roster, and
                            // ends quietly whether or not one appears.
                            for (int time = 0; time < timeOut; time = time + pollInterval)
                            {
                                if (proxy.GetRoster().Length > 0)
                                {
                                    break;
                                }
                                Thread.Sleep(pollInterval);
                            }
                        }
                    }
                    else
                    {
                        this.Host.LogError(this, "Login: login unsuccessful");
                        this.lastError = "Please login to Switchboard through the Switchboard tab first";
                    }
                    return loginSuccessful;
                }
                catch (Exception e)
                {
                    this.Host.LogError(this, "Login : problem checking login status", e);
                    this.lastError = "Could not login to authentication server";
                    return false;
                }
            }
            catch (Exception e)
            {
                this.Host.LogError(this, "Login", e);
                this.lastError = "Could not login to authentication server";
                return false;
            }
        }

        /// <summary>
        /// Returns "user@domain" while logged in; returns null when not logged in or when a call
        /// throws.
        /// </summary>
        private string getLoggedInUser()
        {
            try
            {
                if (this.isCurrentlyLoggedIn())
                {
                    return (this.proxy.GetUser() + "@" + this.proxy.GetDomain());
                }
            }
            catch(Exception e)
            {
            }
            return null;
        }

        /// <summary>
        /// Any failure, GetRole included, returns false with lastError set.
        /// </summary>
        private Boolean SetRole()
        {
            try
            {
                String currentRole = this.proxy.GetRole();
                if (currentRole != this.role)
                {
                    this.Host.LogDebug(this, "SetRole: setting role to " + role);
                    // Called only when the roles differ. The returned code is logged and not
                    // checked, so SetRole reports true whenever no exception is thrown.
                    int setRoleResult = this.proxy.SetRole(this.role);
                    this.Host.LogDebug(this, "SetRole: setRoleResult = " + setRoleResult);
                }
                
                return true;
            }
            catch (Exception e)
            {
                this.Host.LogError(this, "SetRole", e);
                lastError = "Could not set switchboard role";
                return false;
            }
        }

        /// <summary>
        /// Exceptions are swallowed, so PostShutdown always reports true.
        /// </summary>
        private void tearDownConnection()
        {
            try
            {
                this.Host.LogDebug(this, "tearDownConnection: logging out");
                int logoutResult = this.proxy.Logout();
                this.Host.LogDebug(this, "tearDownConnection: logoutResult = " + logoutResult);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the first entry of GetCurrentConnections, an empty string when that list is
        /// empty, or null when the call throws.
        /// </summary>
        private string getCurrentHub()
        {
            try
            {
                string[] current = this.proxy.GetCurrentConnections();
                string hub = "";
                if (current.Length > 0)
                {
                    hub = current[0];
                }
                this.Host.LogDebug(this, "getCurrentHub:currentHub:" + hub);
                return hub;
            }
            catch(Exception e)
            {
            }
            return null;
        }

        /// <summary>
        /// Clears any shouldStop left over from an earlier run. Only the hub role gets a monitor,
        /// and a still-running earlier monitor is aborted before a new one replaces it.
        /// </summary>
        public virtual Boolean PostStartup(PluggableAdapter adapter)
        {
            this.shouldStop = false;

            /*
             * If hub, launch monitor thread
             * */
            if (this.role == "hub")
            {
                this.monitorRun = true;
                if (this.monitorThread != null && this.monitorThread.IsAlive)
                {
                    this.monitorThread.Abort();
                }

                // Polls every 3 s. For example, three logged-out readings at about 0, 3 and 6 s
                // bring the count to 3 and set shouldStop, while a single logged-in reading resets
                // the count and clears shouldStop.
                this.monitorThread = new Thread(() =>
                {
                    int notLoggedInCount = 0;
                    while (this.monitorRun)
                    {
                        // A failed proxy call is logged and counts as a not-logged-in reading.
                        Boolean loggedIn = false;
                        try
                        {
                            loggedIn = this.isCurrentlyLoggedIn();
                        }
                        catch (Exception e)
                        {
                            this.Host.LogError(this, "SwitchboardHubMonitor", e);
                        }

                        if (loggedIn)
                        {
                            this.shouldStop = false;
                            notLoggedInCount = 0;
                        }
                        else
                        {
                            notLoggedInCount++;
                        }

                        if (notLoggedInCount > 2)
                        {
                            this.shouldStop = true;
                        }

                        Thread.Sleep(3000);
                    }
                });
                monitorThread.Name = "SwitchboardHubMonitor";
                // As a background thread, it does not keep the process alive if PreShutdown never
                // runs.
                monitorThread.IsBackground = true;
                monitorThread.Start();
            }

            return true;
        }

        /// <summary>
        /// Only signals the monitor loop to end; it does not wait for the thread to finish.
        /// </summary>
        public virtual Boolean PreShutdown(PluggableAdapter adapter)
        {
            this.monitorRun = false;
            return true;
        }

        public virtual Boolean PostShutdown(PluggableAdapter adapter)
        {
            // Logs out of the Switchboard service once the adapter is down.
            this.tearDownConnection();
            return true;
        }

        PluggableAdapter[] IShareablePlugin.GetAdapters()
        {
            // The host always receives the adapters built for "hub".
            return this.GetAdaptersForRole("hub");
        }

        /// <summary>
        /// Builds one PluggableAdapter for each interface whose lowercased description starts with
        /// the Switchboard adapter prefix, keyed by the interface Id. Ip and Mac stay null, Speed
        /// is -1 and internet is reported as absent. Returns an empty array when nothing matches.
        /// </summary>
        private PluggableAdapter[] GetAdaptersForRole(String role)
        {
            List<PluggableAdapter> adaptersList = new List<PluggableAdapter>();

            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface adapter in adapters)
            {
                if (adapter.Description.ToLower().StartsWith("ixledor switchboard virtual adapter"))
                {
                    PluggableAdapter newAdapter = new PluggableAdapter();
                    newAdapter.Name = "Ixledor Switchboard Virtual Adapter";
                    newAdapter.GUID = adapter.Id;
                    newAdapter.Ip = null;
                    newAdapter.Mac = null;
                    // The medium is the plugin value of Ixledor.NAT.Interfaces.InterfaceType, cast
                    // to NetworkInterfaceType.
                    newAdapter.Medium = (NetworkInterfaceType)Ixledor.NAT.Interfaces.InterfaceType.Plugin;
                    newAdapter.Speed = -1;
                    newAdapter.hasInternet = false;
                    
                    newAdapter.WarnNoInternet = false;
                    newAdapter.isRestricted = false;

                    // This is set only for a subclass that also implements IDialerPlugin, since
                    // InterfacePlugin itself does not.
                    if (this is IDialerPlugin)
                    {
                        newAdapter.dialerInterface = (IDialerPlugin)this;
                    }
                    else
                    {
                        newAdapter.dialerInterface = null;
                    }

                    // Always true for this class, so shareableInterface is this instance.
                    if (this is IShareablePlugin)
                    {
                        newAdapter.shareableInterface = this;
                    }
                    else
                    {
                        newAdapter.shareableInterface = null;
                    }

                    adaptersList.Add(newAdapter);
                }
            }

            return adaptersList.ToArray();
        }

        private PluginSetting[] GetSettings(string role)
        {
            return new PluginSetting[0];
        }

        protected PluginSetting GetCurrentSetting(string setting)
        {
            this.GetDefaultSetting(this, setting);
            return null;
        }

        protected virtual PluginSetting GetDefaultSetting(IPlugin plugin, string setting)
        {
            return null;
        }

        public string GetLastError()
        {
            return lastError;
        }
    }

    public class Proxy
    {
        protected static readonly ILog log = LogManager.GetLogger(typeof(Proxy));

        public static T GetProxyFor<T>(string name)
        {
            return GetProxyFor<T>("127.0.0.1", 9330, name);
        }

        public static T GetProxyFor<T>(string address, int port, string name)
        {
            // Builds the XML-RPC client and gives it the URL and a 5000 ms timeout. Any failure is
            // logged and gives default(T), which is null for the interface types used here, so
            // callers may receive null.
            try
            {
                T proxy = XmlRpcProxyGen.Create<T>();
                (proxy as IXmlRpcProxy).Url = "http://" + address + ":" + port + "/" + name;
                (proxy as IXmlRpcProxy).Timeout = 5000;
                return proxy;
            }
            catch (Exception e)
            {
                log.Error("could not make comms proxy", e);
            }
            return default(T);
        }
    }
}
