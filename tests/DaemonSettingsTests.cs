/*
 * Writes settings files in several forms to the user storage path, runs the service's Load, and
 * checks what reached each part of the service state: settings, startup resume, pause policy,
 * static IP range, client list and avoided ranges. It also checks what Load writes back to the
 * user file and to the plaintext backup. The constructor and Dispose both delete the two files, so
 * each test starts with neither and leaves neither. Dispose also stops the maintenance scheduler
 * that Load may leave running.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Ixledor.Daemon;
using Ixledor.Daemon.IpChooser;
using Ixledor.Daemon.SaveFile;
using Xunit;

namespace Ixledor.Tests
{
    /// <summary>
    /// The settings file as the service loads it at start (IxledorNOWService.Load).
    /// </summary>
    [Collection("Daemon")]
    public class DaemonSettingsTests : IDisposable
    {
        public DaemonSettingsTests()
        {
            DeleteFiles();
        }

        public void Dispose()
        {
            MaintenanceScheduler.Stop();
            DeleteFiles();
        }

        [Fact]
        public void CurrentFormatFeedsEveryPartAndIsWrittenBackWithItsBackup()
        {
            // A current-format file with one value changed in each section, so each assertion
            // below traces one section to the part that consumes it.
            IxledorSaveFileXml file = new IxledorSaveFileXml();
            file.settings.ssid = "Ixledor-Saved";
            file.settings.maxClients = 25;
            file.advanced.startupResume = true;
            file.advanced.usePausePolicy = PausePolicy.NEVER;
            file.ipInformation.staticRange = "10.9.8.0";
            // The vendor is not set here; the assertion below expects Load to fill it in from the
            // MAC address.
            file.clientInformation.Add(new IxledorNOWClientData { MacString = "00:00:0c:12:34:56", dateconnected = DateTime.Now });
            Write(PersistentStorageXML.UserStoragePath, file);

            IxledorNOWService.Load();

            Assert.Equal("Ixledor-Saved", IxledorNOWService.GetSettings().ssid);
            Assert.Equal(25, IxledorNOWService.GetSettings().maxClients);
            Assert.True(IxledorNOWService.StartupResume);
            Assert.Equal(PausePolicy.NEVER, PausePolicyManager.GetInstance().GetPausePolicy());
            Assert.Equal("10.9.8.0", IpAddressPicker.GetStaticRange());
            Assert.Equal("Cisco Systems, Inc", Assert.Single(ClientServices.GetClientList()).vendor);
            // Load is expected to write the plaintext backup from the loaded settings.
            Assert.Equal("Ixledor-Saved", Read(PersistentStorageXML.UserStoragePlaintextPath).settings.ssid);
        }

        [Fact]
        public void OlderFormatIsMigratedAndRewrittenInTheCurrentFormat()
        {
            // DataStorage is the older format; Load must recognise it, migrate it and save it
            // again in the current format.
            DataStorage old = new DataStorage { ssid = "Ixledor-Old", maxClients = 12, running = true };
            old.clientList.Add(new IxledorNOWClientData { MacString = "00:11:22:33:44:66" });
            Write(PersistentStorageXML.UserStoragePath, old);

            IxledorNOWService.Load();

            Assert.Equal("Ixledor-Old", IxledorNOWService.GetSettings().ssid);
            // Migration fills internetGuid with "local" and leaves ConfiguredToRun false, even
            // though the old file had running set to true.
            Assert.Equal("local", IxledorNOWService.GetSettings().internetGuid);
            Assert.False(IxledorNOWService.GetSettings().ConfiguredToRun);
            Assert.Single(ClientServices.GetClientList());
            // Deserializing the user path as IxledorSaveFileXml succeeds only if Load rewrote the
            // file in the current format.
            Assert.Equal("Ixledor-Old", Read(PersistentStorageXML.UserStoragePath).settings.ssid);
        }

        [Fact]
        public void UnreadableUserFileFallsBackToTheBackup()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PersistentStorageXML.UserStoragePath));
            // Text that isn't XML makes the user file unreadable, so Load has to fall back to the
            // plaintext backup written below.
            File.WriteAllText(PersistentStorageXML.UserStoragePath, "not a settings file");
            IxledorSaveFileXml backup = new IxledorSaveFileXml();
            backup.settings.ssid = "Ixledor-Backup";
            Write(PersistentStorageXML.UserStoragePlaintextPath, backup);

            IxledorNOWService.Load();

            Assert.Equal("Ixledor-Backup", IxledorNOWService.GetSettings().ssid);
        }

        [Fact]
        public void NoFileGivesTheDefaults()
        {
            IxledorNOWService.Load();

            Assert.Equal("Ixledor-Hotspot", IxledorNOWService.GetSettings().ssid);
            Assert.Equal("local", IxledorNOWService.GetSettings().internetGuid);
            // Only a lower bound is asserted for the default client limit, not an exact value.
            Assert.True(IxledorNOWService.GetSettings().maxClients >= 10);
        }

        [Fact]
        public void LoadCleansTheClientListAndTheIpRanges()
        {
            IxledorSaveFileXml file = new IxledorSaveFileXml();
            DateTime seen = DateTime.Now.AddDays(-1);
            // A client in the Removed state is expected to be dropped by Load.
            file.clientInformation.Add(new IxledorNOWClientData { MacString = "00:11:22:33:44:01", state = ClientState.Removed });
            // Connected on load becomes Disconnected. Here datefirstseen is later than
            // dateconnected, so it is expected to be pulled back to the earlier date.
            file.clientInformation.Add(new IxledorNOWClientData { MacString = "00:11:22:33:44:02", state = ClientState.Connected, dateconnected = seen, datefirstseen = DateTime.Now });
            // A connection date from 1999 is expected to be replaced by a recent one (asserted as
            // a year after 2000).
            file.clientInformation.Add(new IxledorNOWClientData { MacString = "00:11:22:33:44:03", dateconnected = new DateTime(1999, 1, 1) });
            file.ipInformation.avoidedIps.Add(new AvoidedIPRange("10.1.0.0", "255.255.0.0"));
            file.ipInformation.avoidedIps.Add(new AvoidedIPRange("10.1.0.0", "255.255.0.0"));
            file.ipInformation.avoidedIps.Add(new AvoidedIPRange("0.0.0.0", "255.255.0.0"));
            // One blacklisted range is written, yet two are expected after Load, so Load must add
            // one more to the blacklist.
            file.ipInformation.blackListedIps.Add(new AvoidedIPRange("108.51.76.0", "255.255.240.0"));
            Write(PersistentStorageXML.UserStoragePath, file);

            IxledorNOWService.Load();

            Assert.Equal(2, ClientServices.GetClientList().Count);
            // Index 0 is the client with MAC ending 02, because the Removed client ending 01 was
            // dropped and the order is kept.
            IxledorNOWClientData kept = ClientServices.GetClientList()[0];
            Assert.Equal(ClientState.Disconnected, kept.state);
            Assert.Equal(seen, kept.datefirstseen);
            Assert.NotNull(kept.accessRights);
            Assert.True(ClientServices.GetClientList()[1].dateconnected.Year > 2000);
            Assert.Single(IpAddressPicker.GetInformation().avoidedIps);
            Assert.Equal(2, IpAddressPicker.GetInformation().blackListedIps.Count);
        }

        /// <summary>
        /// Serializes with the runtime type, so the same helper writes both DataStorage and
        /// IxledorSaveFileXml files; StreamWriter overwrites any existing file.
        /// </summary>
        private static void Write(string path, object content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (StreamWriter writer = new StreamWriter(path))
            {
                new XmlSerializer(content.GetType()).Serialize(writer, content);
            }
        }

        private static IxledorSaveFileXml Read(string path)
        {
            using (StreamReader reader = new StreamReader(path))
            {
                return (IxledorSaveFileXml)new XmlSerializer(typeof(IxledorSaveFileXml)).Deserialize(reader);
            }
        }

        private static void DeleteFiles()
        {
            File.Delete(PersistentStorageXML.UserStoragePath);
            File.Delete(PersistentStorageXML.UserStoragePlaintextPath);
        }
    }
}
