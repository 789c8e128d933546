/*
 * Drives InterfacePlugin, the Switchboard shareable plug-in, through its startup and shutdown
 * hooks against comms sections served by Server.StartServer. The sections are either the real
 * SwitchboardServicePlugin ones or StateService, a small handler served under "RPC2". The
 * plug-in's Host does nothing. PreStartup sets the role and logs in, PostStartup starts a monitor
 * thread and PreShutdown ends it, internet state is passed on to the service, and failures are
 * reported as text through GetLastError.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Ixledor.Branding;
using Ixledor.Plugin;
using Ixledor.Plugin.Comms;
using Ixledor.Plugin.Settings;
using Ixledor.Switchboard;
using Ixledor.SwitchboardService;
using Xunit;

namespace Ixledor.Tests
{
    /// <summary>
    /// The Switchboard plug-in as the daemon drives it, against sections served on 127.0.0.1:9330
    /// (one collection, so these tests never share the port at once).
    /// </summary>
    [Collection("Comms port 9330")]
    public class SwitchboardPluginTests
    {
        [Fact]
        public void HubStartupLogsInAndShutdownLogsOut()
        {
            List<KeyValuePair<string, ICommsHandler>> sections = new SwitchboardServicePlugin().GetCommsSections();
            // The first section is the Switchboard calls handler; the cast lets the test read its
            // role and state directly.
            SwitchboardCallsHandler service = (SwitchboardCallsHandler)sections[0].Value;
            Server.StartServer(sections);
            IShareablePlugin plugin = NewPlugin();

            // The hooks are called with a null adapter, which the plug-in accepts.
            Assert.True(plugin.PreStartup(null));
            Assert.Equal("hub", service.GetRole());
            // After PreStartup the service reports state 2, and after PostShutdown it is back to
            // 0, matching login and logout.
            Assert.Equal(2, service.GetState());
            Assert.True(plugin.PostStartup(null));
            // monitorThread is private, so it is read by reflection to check that PostStartup
            // started it.
            Thread monitor = (Thread)typeof(InterfacePlugin).GetField("monitorThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin);
            Assert.True(monitor.IsAlive);
            plugin.OnHasInternet(true);
            // The service stores the boolean as "yes" or "no".
            Assert.Equal("yes", service.HasInternet);
            plugin.OnHasInternet(false);
            Assert.Equal("no", service.HasInternet);
            Assert.True(plugin.PreShutdown(null));
            // PreShutdown must end the monitor; Join waits up to 5 seconds for it.
            Assert.True(monitor.Join(5000));
            Assert.True(plugin.PostShutdown(null));
            Assert.Equal(0, service.GetState());
            Assert.Empty(plugin.GetAdapters());
        }

        [Fact]
        public void StartupFailsWithoutTheService()
        {
            // With no sections served, setting the role fails and PreStartup returns false.
            Server.StartServer(new List<KeyValuePair<string, ICommsHandler>>());
            IShareablePlugin plugin = NewPlugin();
            Assert.False(plugin.PreStartup(null));
            Assert.Equal("Could not set switchboard role", plugin.GetLastError());
        }

        [Fact]
        public void StartupFailsWhenLoginNeverCompletes()
        {
            // StateService(0) accepts Login but still reports state 0, so the login never counts
            // as complete.
            Server.StartServer(new List<KeyValuePair<string, ICommsHandler>> { new KeyValuePair<string, ICommsHandler>("RPC2", new StateService(0)) });
            IShareablePlugin plugin = NewPlugin();
            Assert.False(plugin.PreStartup(null));
            Assert.Equal("Please login to Switchboard through the Switchboard tab first", plugin.GetLastError());
        }

        [Fact]
        public void AHubLoggedInWithAStateAboveThreeStartsKeepsSharingAndOutlivesAFailingService()
        {
            // Reports 4 once logged in, which the plug-in must accept as a completed login.
            StateService service = new StateService(4);
            Server.StartServer(new List<KeyValuePair<string, ICommsHandler>> { new KeyValuePair<string, ICommsHandler>("RPC2", service) });
            IShareablePlugin plugin = NewPlugin();

            Assert.True(plugin.PreStartup(null), plugin.GetLastError());
            Assert.True(plugin.PostStartup(null));
            // Waits 7 seconds so the monitor has time to poll the state, after which sharing must
            // continue.
            Thread.Sleep(7000);
            Assert.False(plugin.ShouldStop());

            // From here GetState throws; after 3.5 seconds the monitor thread must still be alive
            // and must still stop on PreShutdown.
            service.Failing = true;
            Thread.Sleep(3500);
            Thread monitor = (Thread)typeof(InterfacePlugin).GetField("monitorThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin);
            Assert.True(monitor.IsAlive);
            plugin.PreShutdown(null);
            Assert.True(monitor.Join(5000));
        }

        [Fact]
        public void DispatchIsInactiveWithoutTheDispatchService()
        {
            Server.StartServer(new SwitchboardServicePlugin().GetCommsSections());
            // DispatchProxy is not public, so it is found by name in the plug-in's assembly and
            // its static IsActive is called with no arguments.
            MethodInfo isActive = typeof(InterfacePlugin).Assembly.GetType("Ixledor.Switchboard.DispatchProxy").GetMethod("IsActive");
            Assert.False((bool)isActive.Invoke(null, null));
        }

        private static IShareablePlugin NewPlugin()
        {
            // Host is set before Initialize, the order the test follows for every new plug-in.
            InterfacePlugin plugin = new InterfacePlugin();
            plugin.Host = new Host();
            plugin.Initialize();
            return plugin;
        }

        /// <summary>
        /// A service whose login state is the one given once logged in; its state calls throw while
        /// Failing.
        /// </summary>
        private class StateService : ICommsHandler
        {
            /// <summary>
            /// Returned by GetState only after Login; before that the state is 0.
            /// </summary>
            private readonly int loggedInState;
            private bool loggedIn;
            public bool Failing;

            public StateService(int loggedInState) { this.loggedInState = loggedInState; }
            public string GetServer() { return "hub"; }
            public string GetRole() { return "hub"; }
            /// <summary>
            /// Failing is checked first, so it throws whether or not Login has been called.
            /// </summary>
            public int GetState() { if (Failing) throw new InvalidOperationException("unreachable"); return loggedIn ? loggedInState : 0; }
            public int Login() { loggedIn = true; return 0; }
        }

        private class Host : IServerPluginHost
        {
            public void InitializeSetting(IPlugin plugin, PluginSetting setting) { }
            public void UpdatePluginSetting(string pluginId, PluginSetting setting) { }
            public void AddOrUpdateSetting(IPlugin plugin, PluginSetting setting) { }
            public PluginSetting FindPluginSetting(string pluginId, string settingName) { return null; }
            public PluginSetting GetSetting(IPlugin plugin, PluginSetting setting) { return setting; }
            public void LogError(IPlugin plugin, string message) { }
            public void LogError(IPlugin plugin, string message, Exception ex) { }
            public void LogDebug(IPlugin plugin, string message) { }
            public void LogDebug(IPlugin plugin, string message, Exception ex) { }
            public void LogInfo(IPlugin plugin, string message) { }
            public void LogInfo(IPlugin plugin, string message, Exception ex) { }
            public void AddFirewallEntry(FirewallEntry entry) { }
            public void RemoveFirewallEntry(FirewallEntry entry) { }
            public void OverrideInternetAdapterGuid(string guid) { }
            public string GetFolderCache() { return null; }
            public Theme GetTheme() { return new Theme(); }
        }
    }
}
