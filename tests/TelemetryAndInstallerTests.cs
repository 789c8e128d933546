/*
 * Tests a telemetry worker and an installer by watching what they log through log4net. A
 * LogCapture attaches a memory appender to the root logger for the length of a using block and
 * removes it on dispose. The telemetry test runs the worker on its own thread, queues two events
 * and polls the captured text until both rendered messages show up. The installer test calls the
 * protected install hooks by reflection and checks the firewall policy after each one.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;
using System.Threading;
using gma.Windows.Firewall;
using Ixledor.Daemon;
using log4net.Appender;
using log4net.Config;
using log4net.Repository.Hierarchy;
using Xunit;

namespace Ixledor.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel, which matters because the log4net
    /// root and the firewall policy are shared.
    /// </summary>
    [Collection("Daemon")]
    public class TelemetryAndInstallerTests
    {
        [Fact]
        public void TheTelemetryWorkerSendsStartAttemptEventsUntilStopped()
        {
            using (LogCapture log = new LogCapture())
            {
                TelemetryService worker = new TelemetryService();
                Thread thread = new Thread(worker.Run);
                thread.Start();

                DDBReportManager.AddErrorStart("{6F1D2A3C-8B4E-4C57-9A10-2B3C4D5E6F70}", 0xCF006002u, new ixledorstats { apStartAttemptsSinceStartup = 3 });
                EventTracker.TrackTimedEvent("HandlerEvent", "DaemonStartAttempt", "AP-WPA2", 4);

                // SpinUntil polls for up to 5000 ms; both messages must appear, in any order,
                // before it returns true.
                Assert.True(SpinWait.SpinUntil(() => log.Text.Contains("DriverDB / StartFailed / 0xCF006002 {6F1D2A3C-8B4E-4C57-9A10-2B3C4D5E6F70} attempts=0/3")
                    && log.Text.Contains("HandlerEvent / DaemonStartAttempt / AP-WPA2 / 4"), 5000));
                worker.Stop();
                // Join returns false if the worker has not ended within 5000 ms after Stop.
                Assert.True(thread.Join(5000));
            }
        }

        /// <summary>
        /// Mono's installutil calls the installer's hooks by reflection: OnBeforeInstall, Install,
        /// OnAfterInstall, and for /u OnBeforeUninstall, Install, OnAfterUninstall.
        /// </summary>
        [Fact]
        public void InstallAddsAndUninstallRemovesTheOverrideDnsRule()
        {
            using (new LogCapture())
            {
                DaemonInstaller installer = new DaemonInstaller();

                Hook(installer, "OnAfterInstall");
                Assert.Contains(new Policy().Rules, rule => rule.Name == "__Ixledor Override DNS");
                Hook(installer, "OnAfterUninstall");
                Assert.DoesNotContain(new Policy().Rules, rule => rule.Name == "__Ixledor Override DNS");
            }
        }

        private static void Hook(Installer installer, string name)
        {
            // GetMethod finds the protected virtual on the base type, so Invoke runs the
            // DaemonInstaller override, passing an empty state Hashtable.
            typeof(Installer).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(installer, new object[] { new Hashtable() });
        }

        /// <summary>
        /// Collects what the daemon logs while it lives.
        /// </summary>
        private sealed class LogCapture : IDisposable
        {
            private readonly MemoryAppender appender = new MemoryAppender();

            public LogCapture()
            {
                // Attaches the appender to the root logger, so messages from every logger are
                // captured.
                BasicConfigurator.Configure(appender);
            }

            public string Text
            {
                get { return string.Join("\n", appender.GetEvents().Select(e => e.RenderedMessage)); }
            }

            public void Dispose()
            {
                ((Hierarchy)log4net.LogManager.GetRepository()).Root.RemoveAppender(appender);
            }
        }
    }
}
