/*
 * Starts the comms server with one handler registered under the "IxledorService" section and calls
 * it through an XML-RPC proxy interface. The test checks three things: setting startup resume
 * changes the service's static flag, the reply reads the flag back, and the value is written into
 * the user settings file. A call to a section the server was not given must throw. Dispose resets
 * the flag and deletes both settings files, so later tests in the shared collection start with
 * neither.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ixledor.Daemon;
using Ixledor.Plugin.Comms;
using Ixledor.Switchboard;
using Xunit;

namespace Ixledor.Tests
{
    /// <summary>
    /// The daemon's own comms section ("IxledorService") as an XML-RPC client calls it; it saves the
    /// settings under the product folder.
    /// </summary>
    [Collection("Comms port 9330")]
    public class CommsSectionsTests : IClassFixture<DaemonCollection.ProductFolder>, IDisposable
    {
        /// <summary>
        /// Each method name is sent as the XML-RPC methodName, and each return type selects how the
        /// reply value is decoded.
        /// </summary>
        public interface IStartupResumeCalls
        {
            bool StartupResume();
            void SetStartupResume(bool resume);
        }

        public void Dispose()
        {
            IxledorNOWService.StartupResume = false;
            File.Delete(PersistentStorageXML.UserStoragePath);
            File.Delete(PersistentStorageXML.UserStoragePlaintextPath);
        }

        [Fact]
        public void StartupResumeReachesTheSavedSettingAndAnUnservedSectionFails()
        {
            Server.StartServer(new List<KeyValuePair<string, ICommsHandler>> { new KeyValuePair<string, ICommsHandler>("IxledorService", new NatCommsHandler()) });
            IStartupResumeCalls calls = Proxy.GetProxyFor<IStartupResumeCalls>("IxledorService");

            calls.SetStartupResume(true);

            Assert.True(IxledorNOWService.StartupResume);
            Assert.True(calls.StartupResume());
            Assert.Contains("<startupResume>true</startupResume>", File.ReadAllText(PersistentStorageXML.UserStoragePath));
            Assert.ThrowsAny<Exception>(() => Proxy.GetProxyFor<IStartupResumeCalls>("dispatch").StartupResume());
        }
    }
}
