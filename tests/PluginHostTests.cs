/*
 * Copies the test assembly into a plug-in folder under the product's install directory and has the
 * shared plug-in host load it, as the daemon does at start. The tests then check which kind lists
 * each of the two plug-in classes lands in and that unloading disposes them. They also check how a
 * shareable plug-in's adapter and settings reach the daemon's interface list, and how settings are
 * initialized, saved and pushed back to a plug-in. The constructor runs before each test and
 * Dispose after it, so every test starts from a fresh load, and Dispose removes the folder and
 * settings file and empties all four kind lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Ixledor.Daemon;
using Ixledor.Library;
using Ixledor.Plugin;
using Ixledor.Plugin.Comms;
using Ixledor.Plugin.Settings;
using Xunit;

namespace Ixledor.Tests
{
    /// <summary>
    /// The daemon's plug-in host with this assembly's plug-ins in its plug-in folder, as the daemon
    /// loads them at start.
    /// </summary>
    [Collection("Daemon")]
    public class PluginHostTests : IDisposable
    {
        /// <summary>
        /// Both paths are fixed, so every test in the class writes to the same folder and settings
        /// file; Dispose deletes both.
        /// </summary>
        private static readonly string Folder = Directories.Install(BuildVersion.ProductTag) + "tg-1355916423";
        private static readonly string SettingsFile = Directories.Settings(BuildVersion.ProductTag) + "tg-1355933968";

        /// <summary>
        /// The host is a shared instance, which is why the class joins the "Daemon" collection:
        /// xUnit runs tests in one collection one at a time.
        /// </summary>
        private readonly PluginHost host = PluginHost.GetInstance();

        public PluginHostTests()
        {
            Directory.CreateDirectory(Folder);
            // Makes sure the settings directory exists for the settings file that Saved reads
            // back.
            Directory.CreateDirectory(Directories.Settings(BuildVersion.ProductTag));
            // Overwrites any copy left by an earlier run; the copied assembly holds both
            // TestPlugin and TestAllKindsPlugin.
            File.Copy(typeof(TestPlugin).Assembly.Location, Path.Combine(Folder, "Ixledor.Tests.dll"), true);
            // Each load runs Initialize on new instances, so TestPlugin.Initialized grows by one
            // entry per plug-in per test, and tests use Last to get the current one.
            host.LoadPlugins();
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
            File.Delete(SettingsFile);
            // Reloads once the folder is gone, then sets each of the four kind lists to an empty
            // AvailablePlugins so no test plug-in stays in them.
            host.LoadPlugins();
            host.SetDialerPlugins(new AvailablePlugins());
            host.SetStartStopPlugins(new AvailablePlugins());
            host.SetShareablePlugins(new AvailablePlugins());
            host.SetCommsPlugins(new AvailablePlugins());
        }

        [Fact]
        public void PluginsAreSortedByTheInterfacesTheyImplementAndAllAreDisposed()
        {
            // Only TestAllKindsPlugin implements the kind interfaces, so it alone is expected in
            // each list; TestPlugin, being only an IServerPlugin, appears in none.
            string[] allKinds = { "Test All Kinds" };
            Assert.Equal(allKinds, Names(host.GetDialerPlugins()));
            Assert.Equal(allKinds, Names(host.GetStartStopPlugins()));
            Assert.Equal(allKinds, Names(host.GetShareablePlugins()));
            Assert.Equal(allKinds, Names(host.GetCommsPlugins()));
            // The GUID filter skips TestAllKindsPlugin, which inherits Initialize and so is also
            // in the list, but overrides GUID.
            TestPlugin plain = TestPlugin.Initialized.Last(p => p.GUID == TestPlugin.Id);
            Assert.Same(host, plain.Host);

            host.UnloadPlugins();
            // Unloading disposes even a plug-in that sits in no kind list.
            Assert.True(plain.Disposed);
        }

        [Fact]
        public void ShareableAdaptersJoinTheInterfaceListWithTheirSettings()
        {
            // Single fails if the adapter is missing or listed twice; InterfaceData.Guid is
            // matched against the braced string that GetAdapters returns.
            Daemon.InterfaceData adapter = InterfaceReporter.BuildInterfaceList().Single(i => i.Guid == TestAllKindsPlugin.AdapterGuid);

            Assert.Equal("Test All Kinds", adapter.shareablePlugin.Name);
            Assert.Equal(SharingType.ETHER, Assert.Single(adapter.SupportedModes).mode);
            // The "channel" setting that GetAdapters adds with value "6" comes through in the
            // adapter's first downstream settings.
            Assert.Equal("6", adapter.downstreamSettings[0].settings["channel"].Value);
        }

        [Fact]
        public void SettingsAreKeptPerPluginAndSavedInitializeKeepsAndUpdatesReplace()
        {
            TestPlugin plugin = TestPlugin.Initialized.Last(p => p.GUID == TestPlugin.Id);
            // InitializeSetting keeps an existing value: "a" then "b" leaves "a". GetSetting finds
            // it by name, so the null value passed to it does not matter.
            plugin.Host.InitializeSetting(plugin, Setting("a"));
            plugin.Host.InitializeSetting(plugin, Setting("b"));
            Assert.Equal("a", plugin.Host.GetSetting(plugin, Setting(null)).Value);

            // AddOrUpdateSetting replaces "a" with "c" and saves it to disk, but does not notify
            // the plug-in, so Changed stays null.
            plugin.Host.AddOrUpdateSetting(plugin, Setting("c"));
            Assert.Equal("c", Saved(plugin));
            Assert.Null(plugin.Changed);

            // The id is given in braced, upper-case form, such as
            // {7E1B0C55-1F0E-4A8E-9D62-3A4B5C6D7E01}, and still finds the plug-in; the update is
            // saved and passed to SettingChanged.
            plugin.Host.UpdatePluginSetting(TestPlugin.Id.ToString("B").ToUpper(), Setting("d"));
            Assert.Equal("d", plugin.Changed.Value);
            Assert.Equal("d", Saved(plugin));
        }

        [Fact]
        public void AnUnknownPluginIdChangesNothing()
        {
            TestPlugin plugin = TestPlugin.Initialized.Last(p => p.GUID == TestPlugin.Id);
            plugin.Host.AddOrUpdateSetting(plugin, Setting("a"));

            // Neither a random GUID nor a string that is not a GUID may throw, save or notify.
            plugin.Host.UpdatePluginSetting(Guid.NewGuid().ToString(), Setting("b"));
            plugin.Host.UpdatePluginSetting("not a plug-in id", Setting("b"));

            Assert.Equal("a", Saved(plugin));
            Assert.Null(plugin.Changed);
            Assert.Null(plugin.Host.FindPluginSetting(Guid.NewGuid().ToString(), "mode"));
        }

        private static string[] Names(AvailablePlugins plugins)
        {
            return plugins.Select(p => p.Instance.Name).ToArray();
        }

        private static PluginSetting Setting(string value)
        {
            return new PluginSetting { Name = "mode", Value = value };
        }

        /// <summary>
        /// Reads the settings file from disk, keyed by the GUID's default lower-case form without
        /// braces, and returns the saved "mode" value.
        /// </summary>
        private static string Saved(IPlugin plugin)
        {
            return Loaders.LoadSettings(SettingsFile)[plugin.GUID.ToString()].settings["mode"].Value;
        }
    }

    /// <summary>
    /// A plug-in of no particular kind: it only uses the host's services.
    /// </summary>
    public class TestPlugin : IServerPlugin
    {
        public static readonly Guid Id = new Guid("7e1b0c55-1f0e-4a8e-9d62-3a4b5c6d7e01");
        /// <summary>
        /// Static and never cleared, so it keeps instances from every load in the run.
        /// </summary>
        public static readonly List<TestPlugin> Initialized = new List<TestPlugin>();
        /// <summary>
        /// Set only by SettingChanged, so null means the host never pushed a change.
        /// </summary>
        public PluginSetting Changed;
        public bool Disposed;

        public virtual Guid GUID { get { return Id; } }
        public virtual string Name { get { return "Test Plugin"; } }
        public string Description { get { return "test"; } }
        public string Author { get { return "test"; } }
        public string Version { get { return "1"; } }
        public IServerPluginHost Host { get; set; }
        public void Initialize() { Initialized.Add(this); }
        public void Dispose() { Disposed = true; }
        public void SettingChanged(PluginSetting setting) { Changed = setting; }
    }

    /// <summary>
    /// A plug-in of every kind, with one adapter of its own.
    /// </summary>
    public class TestAllKindsPlugin : TestPlugin, IDialerPlugin, IShareablePlugin, IStartStopPlugin, ICommsPlugin
    {
        /// <summary>
        /// Kept as a braced string because the interface list compares adapters by this string.
        /// </summary>
        public const string AdapterGuid = "{7e1b0c55-1f0e-4a8e-9d62-3a4b5c6d7eaa}";

        public override Guid GUID { get { return new Guid("7e1b0c55-1f0e-4a8e-9d62-3a4b5c6d7e02"); } }
        public override string Name { get { return "Test All Kinds"; } }

        public PluggableAdapter[] GetAdapters()
        {
            // Medium is the library's Plugin interface type cast to NetworkInterfaceType, and
            // shareableInterface links the adapter back to this plug-in, which the interface list
            // exposes as shareablePlugin.
            PluggableAdapter adapter = new PluggableAdapter { Name = "Test Adapter", GUID = AdapterGuid, Medium = (NetworkInterfaceType)Ixledor.NAT.Interfaces.InterfaceType.Plugin, shareableInterface = this };
            adapter.settings.Add(new PluginSetting { Name = "channel", Value = "6" });
            return new[] { adapter };
        }

        /// <summary>
        /// Every kind hook does nothing: startup and shutdown steps return true, ShouldStop returns
        /// false and there are no comms sections.
        /// </summary>
        public string GetLastError() { return null; }
        public bool PreStartup(PluggableAdapter adapter) { return true; }
        public bool PostStartup(PluggableAdapter adapter) { return true; }
        public bool PreShutdown(PluggableAdapter adapter) { return true; }
        public bool PostShutdown(PluggableAdapter adapter) { return true; }
        public void OnClientConnect(PluggableAdapter adapter, int usedCount) { }
        public void OnIdle(PluggableAdapter adapter, bool idle) { }
        public bool IsOkToPause(PluggableAdapter adapter) { return true; }
        public void OnHasInternet(bool hasInternet) { }
        public bool ShouldStop() { return false; }
        public void Start() { }
        public void Stop() { }
        public void StatusCheck() { }
        public List<KeyValuePair<string, ICommsHandler>> GetCommsSections() { return new List<KeyValuePair<string, ICommsHandler>>(); }
    }
}
