/*
 * Each test calls Load, which reads the settings and stops the maintenance loop, and then
 * exercises one hotspot job. The jobs are: listing adapters, starting in AP mode, refused
 * requests, stopping, client tracking, IP range choice, pause policy, trial limit, auto-off with
 * dumps and licence file, startup resume, firewall rules, rollback of plug-in steps, and licence
 * checks. The simulated stations come from a temp file named by an environment variable, which the
 * constructor sets and Dispose clears. Private state is reached by reflection through Field,
 * RadioField and Call. RunLoop restarts the scheduler from its first pass when a test needs the
 * loop itself. Dispose stops any hotspot or NAT still running and deletes every file the tests
 * write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using System.Xml.Serialization;
using gma.Windows.Firewall;
using Ixledor.Daemon;
using Ixledor.Daemon.IpChooser;
using Ixledor.Daemon.SaveFile;
using Ixledor.Library;
using Ixledor.NAT;
using Ixledor.Plugin;
using NativeWifi;
using Xunit;

namespace Ixledor.Tests
{
    /// <summary>
    /// The hotspot jobs through the statics the service's operations call (IIxledorNOWService), on
    /// the stand-ins: the simulated radio, the NAT driver, the firewall and the unlicensed licence.
    /// </summary>
    [Collection("Daemon")]
    public class HotspotServiceTests : IDisposable
    {
        /// <summary>
        /// The "B" format puts braces around the Guid; this is the form compared with the listed
        /// interfaces and with the saved currentAPGuid.
        /// </summary>
        private static readonly string Radio = SimulatedRadio.InterfaceGuid.ToString("B");
        /// <summary>
        /// Static, so one temp file serves every test; each line written to it becomes an
        /// associated station of the simulated radio.
        /// </summary>
        private static readonly string Stations = Path.GetTempFileName();
        private static readonly string Repository = Directories.Settings(BuildVersion.ProductTag) + "repository.ini";
        /// <summary>
        /// The licence file name comes from the string table, and only the resulting path is used
        /// here.
        /// </summary>
        private static readonly string Licence = Directories.Cache(BuildVersion.ProductTag) + StringLookup.tg(-1355917000);
        /// <summary>
        /// Folder inside the product folder whose minidump subfolder Getminidump copies from.
        /// </summary>
        private const string Windows = "/usr/share/Ixledor/windows";
        /// <summary>
        /// A separate folder for each test instance, deleted by DeleteFiles.
        /// </summary>
        private readonly string dumps = Path.Combine(Path.GetTempPath(), "ixledor-dumps-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Firewall rules that a start is expected to add and a stop to remove; two of the names
        /// come from the string table.
        /// </summary>
        private static readonly string[] RevertedRules = { "Ixledor DNS", "Ixledor DHCP", "Ixledor DNS Override Page", "Ixledor DNS TCP", StringLookup.tg(-1355923139), StringLookup.tg(-1355923109) };

        public HotspotServiceTests()
        {
            // Set before any service call, matching the order the service uses at start.
            Ixledor.Branding.ThemeFactory.SetDefaultTheme(new IxledorTheme.Theme());
            DeleteFiles();
            // An empty file means no stations until a test writes MAC lines into it.
            File.WriteAllText(Stations, string.Empty);
            Environment.SetEnvironmentVariable("IXLEDOR_WLAN_STATIONS", Stations);
        }

        public void Dispose()
        {
            MaintenanceScheduler.Stop();
            // Cleared in memory so the state handed to the next test in the collection is not
            // marked as configured to run.
            IxledorNOWService.GetSettings().ConfiguredToRun = false;
            // Stop is called only when the hosted network or NAT is still up, so tests that never
            // started anything skip it.
            if (SimulatedRadio.HostedNetworkActive || NatControl.IsNatting())
            {
                IxledorNOWService.Stop();
            }
            Environment.SetEnvironmentVariable("IXLEDOR_WLAN_STATIONS", null);
            File.Delete(Stations);
            DeleteFiles();
        }

        [Fact]
        public void StateListsTheRadioWithItsModesAndTheWiredAdaptersForBridging()
        {
            Load();
            InterfaceData[] list = IxledorNOWService.GetState().interfaceList;

            // Single requires the radio to appear exactly once in the list.
            InterfaceData radio = list.Single(i => Comparators.CompareGuidStrings(i.Guid, Radio));
            // Order matters: AP with WPA2 comes first, followed by the two ad-hoc modes.
            Assert.Equal(new[] { "AP/WPA2", "ADHOC/NONE", "ADHOC/WEP" }, radio.SupportedModes.Select(m => m.mode + "/" + m.enc));
            // Every Ethernet adapter of the host must be listed by name with only the bridging
            // mode; on a host with no Ethernet adapter this loop checks nothing.
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet))
            {
                InterfaceData wired = list.Single(i => i.Name == adapter.Name);
                Assert.Equal(new[] { "ETHER/NONE" }, wired.SupportedModes.Select(m => m.mode + "/" + m.enc));
            }
        }

        [Fact]
        public void StartInApModeRunsTheHostedNetworkBehindNatAndSavesTheSettings()
        {
            Load();

            ActionResult result = IxledorNOWService.StartWith(Ap());

            Assert.True(result.res, result.err.errorText);
            Assert.True(SimulatedRadio.HostedNetworkActive);
            // Reads the simulated radio's private statics to see the SSID and key it was given.
            Assert.Equal("Ixledor-Test", RadioField("hostedSsid"));
            Assert.Equal("secret123", RadioField("hostedKey"));
            Assert.True(NatControl.IsNatting());
            Assert.Equal(SharingStatus.Enabled, IxledorNOWService.GetSharingStatus());
            HotspotSettings saved = Read().settings;
            Assert.Equal("Ixledor-Test", saved.ssid);
            Assert.Equal(Radio, saved.currentAPGuid);
            Assert.True(saved.ConfiguredToRun);
        }

        [Fact]
        public void UnlicensedOrIncompleteRequestsAreRefusedAndStartNothing()
        {
            Load();

            // Each refusal expects an exact code and text, spacing included. The unlicensed build
            // refuses a different SSID, internet sharing and Ethernet mode under the same code.
            AssertRefused(Ap(ssid: "Test-Hotspot"), 0xCF00C000u, "INVALID FUNCTIONALITY REQUESTED:  NameChange");
            AssertRefused(Ap(internet: "local"), 0xCF00C000u, "INVALID FUNCTIONALITY REQUESTED:  InternetSharing");
            AssertRefused(Settings("Ixledor-Test", "secret123", SharingType.ETHER, EncryptionMethod.NONE, Guid.NewGuid().ToString("B"), "none"),
                0xCF00C000u, "INVALID FUNCTIONALITY REQUESTED:  ETHERNETModeDisabled ");
            // An empty WPA2 password gives a different code, with its text taken from the string
            // table.
            AssertRefused(Ap(password: string.Empty), 3472891906u, StringLookup.tg(-1355926457));
        }

        [Fact]
        public void StopEndsTheHotspotAndCountsTheTimeOfConnectedClients()
        {
            File.WriteAllText(Stations, "00:00:0c:12:34:56\n");
            Load();
            Assert.True(IxledorNOWService.StartWith(Ap()).res);
            bool changed = false;
            // One refresh turns the station listed in the file into the single client record.
            IxledorNOWService.RefreshClientStates(ref changed);
            IxledorNOWClientData client = Assert.Single(ClientServices.GetClientList());
            // Backdated 30 seconds so Stop's count of connected time can be checked; the upper
            // bound of 40 leaves room for the time the test itself takes.
            client.dateconnected = DateTime.Now.AddSeconds(-30);

            // Called through the service interface, the way a client request arrives; the saved
            // file must then show ConfiguredToRun cleared.
            Assert.True(((IIxledorNOWService)new IxledorNOWService()).Stop().res);

            Assert.False(Read().settings.ConfiguredToRun);
            Assert.False(SimulatedRadio.HostedNetworkActive);
            Assert.False(NatControl.IsNatting());
            Assert.Equal(SharingStatus.Disabled, IxledorNOWService.GetSharingStatus());
            Assert.Equal(ClientState.Disconnected, client.state);
            Assert.InRange(client.secondsConnected, 30ul, 40ul);
        }

        [Fact]
        public void StationsBecomeSavedClientsWithTheirVendorAndLeaveAsDisconnected()
        {
            // Two MACs with different vendors; the expected client order follows their order in
            // the file.
            File.WriteAllText(Stations, "00:00:0c:12:34:56\n00:1f:3b:aa:bb:cc\n");
            Load();
            Assert.True(IxledorNOWService.StartWith(Ap()).res);

            // A pass of the loop saves the client list when RefreshClientStates reports a change.
            Assert.True(RefreshAndSave());
            Assert.Equal(new[] { "Cisco Systems, Inc/Connected", "Intel Corporate/Connected" }, Read().clientInformation.Select(c => c.vendor + "/" + c.state));

            // Dropping the second station keeps it in the saved list, marked Disconnected rather
            // than removed.
            File.WriteAllText(Stations, "00:00:0c:12:34:56\n");
            Assert.True(RefreshAndSave());
            Assert.Equal(new[] { "Connected", "Disconnected" }, Read().clientInformation.Select(c => c.state.ToString()));

            // After a reload both clients are still there, in the same order.
            Load();
            Assert.Equal(new[] { "00:00:0c:12:34:56", "00:1f:3b:aa:bb:cc" }, ClientServices.GetClientList().Select(c => c.MacString));
        }

        [Fact]
        public void HotspotRangeAvoidsRangesInUseAndAStaticRangeIsOnlyStored()
        {
            Load();

            ActionResult used = IpAddressPicker.SetStaticRange("127.0.0.0");
            Assert.False(used.res);
            Assert.Equal(3472904197u, used.err.errorCode);
            Assert.StartsWith("Sorry, 127.0.0.0 is already in use by ", used.err.errorText);

            // Takes the first candidate that ValidateAddress accepts, so the test works whichever
            // private ranges the host already uses.
            string free = new[] { "10.213.77.0", "172.29.213.0", "192.168.213.0" }.First(r => IpAddressPicker.ValidateAddress(r, null).res);
            Assert.True(IpAddressPicker.SetStaticRange(free).res);
            Assert.Equal(free, IpAddressPicker.GetInformation().staticRange);

            ActionResult picked;
            // The chosen range differs from the stored static range, so storing a static range
            // does not make the picker use it, and the choice must still be free.
            string range = IpAddressPicker.ChooseHotspotIP(true, out picked);
            Assert.NotEqual(free, range);
            Assert.True(IpAddressPicker.ValidateAddress(range, null).res, range + " is in use");
        }

        [Fact]
        public void PickerTriesTenThen172Then192AndSkipsTheBlacklist()
        {
            Load();
            ActionResult res;
            // This is the picker's own list, so ranges added to it affect the very next
            // ChooseHotspotIP call.
            List<AvoidedIPRange> blacklist = IpAddressPicker.GetInformation().blackListedIps;

            Assert.StartsWith("10.0.", IpAddressPicker.ChooseHotspotIP(true, out res));
            blacklist.Add(new AvoidedIPRange("10.0.0.0", "255.0.0.0"));
            Assert.Matches(@"^172\.(1[6-9]|2[0-9]|3[01])\.", IpAddressPicker.ChooseHotspotIP(true, out res));
            blacklist.Add(new AvoidedIPRange("172.16.0.0", "255.240.0.0"));
            Assert.StartsWith("192.168.", IpAddressPicker.ChooseHotspotIP(true, out res));
        }

        [Fact]
        public void WithoutInternetOrClientsTheHotspotIsPausedAfterTheDelay()
        {
            Load();
            Assert.True(IxledorNOWService.StartWith(Ap()).res);
            PausePolicyManager manager = PausePolicyManager.GetInstance();
            // The private timer that counts down to a pause; its Enabled flag shows whether a
            // pause is pending.
            System.Timers.Timer timer = (System.Timers.Timer)Field(typeof(PausePolicyManager), "pauseTimer").GetValue(manager);

            // Calls the manager's private handlers directly. No clients while sharing is enabled
            // arms the timer.
            Call(manager, "OnConnectedClientCountChanged", 0);
            Call(manager, "OnSharingStatusChanged", SharingStatus.Enabled);
            Assert.True(timer.Enabled);
            // NEVER disarms the timer. ONNOINTERNET arms it again, since Ap shares no internet,
            // and one connected client disarms it.
            manager.SetPausePolicy(PausePolicy.NEVER);
            Assert.False(timer.Enabled);
            manager.SetPausePolicy(PausePolicy.ONNOINTERNET);
            Assert.True(timer.Enabled);
            Call(manager, "OnConnectedClientCountChanged", 1);
            Assert.False(timer.Enabled);

            Call(manager, "OnConnectedClientCountChanged", 0);
            // Firing the elapsed handler by hand, instead of waiting for the delay, must pause
            // sharing and take the hosted network down.
            Call(manager, "OnPauseTimerElapsed", null, null);
            Assert.Equal(SharingStatus.Paused, IxledorNOWService.GetSharingStatus());
            Assert.False(SimulatedRadio.HostedNetworkActive);
        }

        [Fact]
        public void TrialLimitStopsTheHotspotAndClearsConfiguredToRun()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Repository));
            // A one-minute trial limit, written to the repository settings file before Load.
            File.WriteAllText(Repository, "[HotspotDataPlanSettings]\nTrialLimitMinutes=1\n");
            Load();
            Assert.True(IxledorNOWService.StartWith(Ap()).res);
            // Moves the private start time two minutes back, so the trial minute is already used
            // up when the loop checks it.
            Field(typeof(IxledorNOWService), "controlCountStartTicks").SetValue(null, DateTime.Now.AddMinutes(-2).Ticks);

            // The loop runs on its own schedule, so the outcome is awaited with WaitFor rather
            // than asserted at once.
            RunLoop();

            WaitFor(() => IxledorNOWService.GetSharingStatus() == SharingStatus.Disabled);
            Assert.False(SimulatedRadio.HostedNetworkActive);
            Assert.False(IxledorNOWService.GetSettings().ConfiguredToRun);
        }

        [Fact]
        public void AutoOffLimitMinidumpsAndLicenceFileAreWritten()
        {
            Load();
            IxledorNOWService.UpdateAutoOffTimeLimit(300);
            // UpdateAutoOffTimeLimit is expected to save the new value straight into the settings
            // file.
            Assert.Equal(300u, Read().settings.autoOffTimeout);

            Directory.CreateDirectory(Windows + "/minidump");
            File.WriteAllText(Windows + "/minidump/Ixledor.Hotspot.100-1.DMP", "new");
            File.WriteAllText(Windows + "/minidump/Ixledor.Hotspot.99-1.DMP", "old");
            // One dump is backdated 20 days; only the recent one is expected among the copies in
            // dumps/minidump.
            File.SetLastWriteTime(Windows + "/minidump/Ixledor.Hotspot.99-1.DMP", DateTime.Now.AddDays(-20));
            IxledorNOWService.Getminidump(dumps);
            Assert.Equal(new[] { "Ixledor.Hotspot.100-1.DMP" }, Directory.GetFiles(Path.Combine(dumps, "minidump")).Select(Path.GetFileName));

            Directory.CreateDirectory(Path.GetDirectoryName(Licence));
            LicenseFileWriter.GenerateLicenseFile();
            string licence = File.ReadAllText(Licence);
            Assert.StartsWith("IXLEDOR ", licence);
            Assert.Contains("Ixledor is", licence);
            Assert.DoesNotContain("tg-13559168", licence);
        }

        [Fact]
        public void SavedStartupResumeStartsTheConfiguredHotspotSoonAfterStart()
        {
            IxledorSaveFileXml file = new IxledorSaveFileXml();
            file.settings = Settings("Ixledor-Adhoc", string.Empty, SharingType.ADHOC, EncryptionMethod.NONE, Radio, "none");
            Write(file);
            // Load leaves ConfiguredToRun false even though Settings set it to true in the file.
            Load();
            Assert.False(IxledorNOWService.GetSettings().ConfiguredToRun);

            ((IIxledorNOWService)new IxledorNOWService()).SetStartupResume(true);
            // SetStartupResume through the service interface writes startupResume into the saved
            // file.
            Assert.True(Read().advanced.startupResume);

            // The file is then rewritten from the test's own copy with startupResume on, and
            // reloaded as at a service start.
            file.advanced.startupResume = true;
            Write(file);
            Load();
            IxledorNOWService.SuccessiveFailedStarts = 0; // as in a service just started (other tests count refused starts)
            // The loop's first pass must start the saved ad-hoc hotspot because startup resume is
            // on.
            RunLoop();
            WaitFor(() => IxledorNOWService.GetSharingStatus() == SharingStatus.Enabled);
            Assert.Equal(SharingType.ADHOC, IxledorNOWService.GetSettings().currentAPMode.mode);
        }

        [Fact]
        public void StartAppliesTheFirewallRulesAndStopRevertsThem()
        {
            Load();

            Assert.True(IxledorNOWService.StartWith(Ap()).res);
            // Assert.Subset checks that every name in RevertedRules is among the policy's rules
            // after the start.
            Assert.Subset(new HashSet<string>(new Policy().Rules.Select(r => r.Name)), new HashSet<string>(RevertedRules));

            Assert.True(IxledorNOWService.Stop().res);
            // No rule from RevertedRules may remain after the stop.
            Assert.Empty(new Policy().Rules.Select(r => r.Name).Intersect(RevertedRules));
        }

        [Fact]
        public void AFailedStartStepUndoesTheStepsTakenInReverseOrder()
        {
            Load();
            string provider = Guid.NewGuid().ToString("B");
            List<string> calls = new List<string>();
            // Replaces the interface list with two entries whose plug-ins are Recorder proxies.
            // The radio's shareable plug-in fails PostStartup, and the provider's dialer plug-in
            // fails nothing.
            IxledorNOWService.GetIxledorState().interfaceList = new[]
            {
                new InterfaceData { Guid = Radio, shareablePlugin = (IShareablePlugin)new Recorder(typeof(IShareablePlugin), "Shareable", calls, "PostStartup").GetTransparentProxy() },
                new InterfaceData { Guid = provider, dialerPlugin = (IDialerPlugin)new Recorder(typeof(IDialerPlugin), "Dialer", calls, null).GetTransparentProxy() },
            };

            // The provider is named as the internet source, so its dialer plug-in takes part in
            // the start as well.
            ActionResult result = IxledorNOWService.StartWith(Ap(internet: provider));

            Assert.False(result.res);
            Assert.Equal(3472924674u, result.err.errorCode);
            // Both PreStartup steps run before the hosted network is up and both PostStartup steps
            // while it runs. The failed Shareable.PostStartup then triggers the shutdown steps in
            // reverse order, Shareable before Dialer, and the network is down between PreShutdown
            // and PostShutdown.
            Assert.Equal(new[]
            {
                "Dialer.PreStartup", "Shareable.PreStartup", "Dialer.PostStartup running", "Shareable.PostStartup running",
                "Shareable.PreShutdown running", "Dialer.PreShutdown running", "Shareable.PostShutdown", "Dialer.PostShutdown",
            }, calls);
            // The rollback also leaves no NAT and none of the firewall rules.
            Assert.False(NatControl.IsNatting());
            Assert.Empty(new Policy().Rules.Select(r => r.Name).Intersect(RevertedRules));
        }

        [Fact]
        public void ARunningHotspotOutsideTheLicenceStopsWhenLicensingIsChecked()
        {
            Load();
            Assert.True(IxledorNOWService.StartWith(Ap()).res);
            // The first licensing check accepts the running settings. Changing the SSID in memory
            // afterwards puts them outside what the licence allows, so the next check must stop
            // the hotspot.
            ServiceHost.RefreshLicensing();
            Assert.Equal(SharingStatus.Enabled, IxledorNOWService.GetSharingStatus());
            IxledorNOWService.GetSettings().ssid = "Other-Hotspot";

            ServiceHost.RefreshLicensing();

            Assert.Equal(SharingStatus.Disabled, IxledorNOWService.GetSharingStatus());
            Assert.False(SimulatedRadio.HostedNetworkActive);
        }

        /// <summary>
        /// A shareable or dialer plug-in that records its start and stop steps (with "running" while
        /// the hosted network is active) and fails the one named.
        /// </summary>
        private sealed class Recorder : RealProxy
        {
            private readonly string name;
            private readonly List<string> calls;
            private readonly string failing;

            public Recorder(Type type, string name, List<string> calls, string failing) : base(type)
            {
                this.name = name;
                this.calls = calls;
                this.failing = failing;
            }

            public override IMessage Invoke(IMessage msg)
            {
                IMethodCallMessage call = (IMethodCallMessage)msg;
                // Only methods whose names end in Startup or Shutdown count as steps. They are
                // recorded with " running" when the simulated hosted network is active at the
                // moment of the call.
                bool step = call.MethodName.EndsWith("Startup") || call.MethodName.EndsWith("Shutdown");
                if (step)
                {
                    calls.Add(name + "." + call.MethodName + (SimulatedRadio.HostedNetworkActive ? " running" : string.Empty));
                }
                Type type = ((MethodInfo)call.MethodBase).ReturnType;
                // Bool methods return true for every step except the one named in failing, and
                // false for non-step methods. String methods return the plug-in name, and all
                // other methods return null.
                object result = type == typeof(bool) ? (object)(step && call.MethodName != failing) : type == typeof(string) ? name : null;
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }

        private static void Load()
        {
            IxledorNOWService.Load();
            // The tests drive the loop's work themselves; RunLoop runs it where a job needs it.
            MaintenanceScheduler.Stop();
        }

        /// <summary>
        /// Runs the maintenance loop anew from its first pass (slot 0: status, auto start, licence).
        /// </summary>
        private static void RunLoop()
        {
            MaintenanceScheduler.Stop();
            // The scheduler is stopped before its private counter is reset, so the reset happens
            // while no loop is running.
            Field(typeof(MaintenanceScheduler), "loopCounter").SetValue(null, -1);
            MaintenanceScheduler.Start();
        }

        private static bool RefreshAndSave()
        {
            bool changed = false;
            // RefreshClientStates sets changed when a client's state changes. SaveSettings runs
            // every time, so Read sees the new states whether or not anything changed.
            IxledorNOWService.RefreshClientStates(ref changed);
            SettingsPersistence.SaveSettings();
            return changed;
        }

        private static void AssertRefused(HotspotSettings options, uint code, string text)
        {
            ActionResult result = IxledorNOWService.StartWith(options);
            Assert.False(result.res);
            Assert.Equal(code, result.err.errorCode);
            // Besides the code and text, a refusal must leave the radio, NAT and sharing status as
            // they were.
            Assert.Equal(text, result.err.errorText);
            Assert.False(SimulatedRadio.HostedNetworkActive);
            Assert.False(NatControl.IsNatting());
            Assert.Equal(SharingStatus.Disabled, IxledorNOWService.GetSharingStatus());
        }

        /// <summary>
        /// The defaults make an allowed AP request on the simulated radio with no internet sharing;
        /// tests override one argument to make it invalid.
        /// </summary>
        private static HotspotSettings Ap(string ssid = "Ixledor-Test", string password = "secret123", string internet = "none")
        {
            return Settings(ssid, password, SharingType.AP, EncryptionMethod.WPA2, Radio, internet);
        }

        private static HotspotSettings Settings(string ssid, string password, SharingType mode, EncryptionMethod enc, string guid, string internet)
        {
            HotspotSettings settings = new HotspotSettings();
            settings.ssid = ssid;
            settings.password = password;
            settings.currentAPMode = new SharingMode(mode, enc);
            settings.currentAPGuid = guid;
            settings.internetGuid = internet;
            // Every request built here asks the hotspot to run.
            settings.ConfiguredToRun = true;
            return settings;
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times at 100 ms, about 10 seconds, then asserts once more so that a
            // timeout fails the test.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        private static FieldInfo Field(Type type, string name)
        {
            // Matches public and non-public, static and instance fields, so one helper reaches
            // private statics of the service, the scheduler and the radio as well as the pause
            // manager's instance timer.
            return type.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);
        }

        private static object RadioField(string name)
        {
            return Field(typeof(SimulatedRadio), name).GetValue(null);
        }

        private static void Call(object target, string method, params object[] args)
        {
            // Finds only non-public instance methods; it is used here for the pause manager's
            // private handlers.
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        private static IxledorSaveFileXml Read()
        {
            using (StreamReader reader = new StreamReader(PersistentStorageXML.UserStoragePath))
            {
                return (IxledorSaveFileXml)new XmlSerializer(typeof(IxledorSaveFileXml)).Deserialize(reader);
            }
        }

        private static void Write(IxledorSaveFileXml file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PersistentStorageXML.UserStoragePath));
            using (StreamWriter writer = new StreamWriter(PersistentStorageXML.UserStoragePath))
            {
                new XmlSerializer(typeof(IxledorSaveFileXml)).Serialize(writer, file);
            }
        }

        private void DeleteFiles()
        {
            // Removes the settings, backup, repository and licence files the tests write, plus the
            // two dump files, so the next test in the collection starts without them.
            foreach (string path in new[] { PersistentStorageXML.UserStoragePath, PersistentStorageXML.UserStoragePlaintextPath, Repository, Licence })
            {
                File.Delete(path);
            }
            File.Delete(Windows + "/minidump/Ixledor.Hotspot.100-1.DMP");
            File.Delete(Windows + "/minidump/Ixledor.Hotspot.99-1.DMP");
            // The per-instance dumps folder, deleted only if Getminidump created it.
            if (Directory.Exists(dumps))
            {
                Directory.Delete(dumps, true);
            }
        }
    }
}
