/*
 * Launches the built daemon under mono-service inside a fresh network and mount namespace, with a
 * temporary folder bind-mounted over the product folder. It then follows the daemon's log file to
 * check start-up, listening ports, suspend and resume through control files, and shutdown with
 * saved settings. WaitForLog polls the log, Log reads it while the daemon still has it open for
 * writing, and Run executes a command and returns its output. A second test checks property access
 * on the remoting channel directly. Dispose kills a daemon that is still running and removes the
 * temporary root.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Ixledor.Tests
{
    /// <summary>
    /// The daemon run the way the service is run (mono-service --debug), in its own network and
    /// mount namespace: /usr/share/Ixledor is a temporary folder and 127.0.0.1 its own.
    /// </summary>
    [Collection("Daemon")]
    public class DaemonServiceTests : IDisposable
    {
        /// <summary>
        /// A new Guid for each test instance, so runs don't share the folder that gets
        /// bind-mounted.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "ixledor-service-" + Guid.NewGuid().ToString("N"));
        private Process daemon;

        [Fact]
        public void ServiceStartsSuspendsResumesAndStopsByControlFile()
        {
            // Resolves the daemon's Debug build relative to the test assembly's folder, so that
            // build must exist before this test runs.
            string bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../Ixledor.Daemon/bin/Debug"));
            Directory.CreateDirectory(root);
            // The mount point must exist in the host namespace before the bind mount; the
            // collection's ProductFolder fixture removes it afterwards if it was created here.
            Directory.CreateDirectory(DaemonCollection.ProductFolder.Path);
            ProcessStartInfo start = new ProcessStartInfo("unshare", "-n -m --propagation private sh -c \"ip link set lo up && mount --bind " + root + " " + DaemonCollection.ProductFolder.Path
                + " && cd " + bin + " && exec mono-service -d:" + bin + " -l:" + root + "/lock --debug Ixledor.Daemon.exe\"");
            start.UseShellExecute = false;
            // Lets Mono map Windows-style paths (backslashes, letter case) onto the Linux file
            // system.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            daemon = Process.Start(start);

            // Waits for this entry before checking the folders, since they are created while the
            // service starts.
            WaitForLog("IxledorService()");
            foreach (string folder in new[] { "cache", "control", "logs", "settings" })
            {
                Assert.True(Directory.Exists(Path.Combine(root, folder)), folder);
            }
            Assert.Contains("Switchboard Service", Log());
            Assert.Contains("Switchboard Login Settings", Log());
            string listening = Run("nsenter", "-t " + daemon.Id + " -n ss -ltn");
            Assert.Contains("127.0.0.1:9330", listening);
            Assert.Contains("127.0.0.1:8733", listening);
            Assert.Contains("127.0.0.1:8734", listening);
            WaitForLog("Checking for adapter bouncing");

            string suspend = Path.Combine(root, "control", "suspendme");
            // An empty suspendme file in the control folder requests suspend and deleting it
            // requests resume; the log texts must match the daemon's output exactly, spelling
            // included.
            File.WriteAllText(suspend, string.Empty);
            WaitForLog("SuspendRunCmd");
            File.Delete(suspend);
            WaitForLog("ResmueRunCmd");

            // killme makes the daemon exit; the settings file checked below must have been written
            // within the 60-second wait.
            File.WriteAllText(Path.Combine(root, "control", "killme"), string.Empty);
            Assert.True(daemon.WaitForExit(60000));
            string saved = File.ReadAllText(Path.Combine(root, "settings", "IxledorStorage.xml"));
            Assert.Contains("<ssid>Ixledor-Hotspot</ssid>", saved);
            Assert.Contains("<internetGuid>local</internetGuid>", saved);
            Assert.Contains("<maxClients>10</maxClients>", saved);
        }

        [Fact]
        public void TheRemotingChannelReadsAndListsThePropertiesItWasGiven()
        {
            TcpRemotingChannel channel = new TcpRemotingChannel(new Hashtable { { "timeout", 30 } }, null);

            Assert.Equal(30, channel["timeout"]);
            Assert.Contains("timeout", channel.Keys.Cast<object>());
            Assert.Equal(30, channel.Properties["timeout"]);
        }

        public void Dispose()
        {
            // A failed assertion can leave the daemon running, so it is killed and awaited before
            // its bind-mounted root is deleted.
            if (daemon != null && !daemon.HasExited)
            {
                daemon.Kill();
                daemon.WaitForExit();
            }
            if (Directory.Exists(root))
            {
                Directory.Delete(root, true);
            }
        }

        private string Log()
        {
            string path = Path.Combine(root, "logs", "Ixledor.Daemon.log");
            // FileShare.ReadWrite allows opening the file while the daemon holds it for writing; a
            // request for read sharing only would conflict with that open writer.
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return new StreamReader(file).ReadToEnd();
            }
        }

        private void WaitForLog(string text)
        {
            // Polls up to 120 times at 500 ms, about a minute. An IOException (log not created
            // yet, or not readable) just retries. The final Assert.Contains reports the log text
            // on timeout, and throws if the file still can't be read.
            for (int i = 0; i < 120; i++)
            {
                try
                {
                    if (Log().Contains(text)) return;
                }
                catch (IOException)
                {
                }
                Thread.Sleep(500);
            }
            Assert.Contains(text, Log());
        }

        private static string Run(string file, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(file, arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                // Reads all output before WaitForExit so a full pipe can't block the child
                // process.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
