/*
 * Exercises the startup-options dialog's option classes. The dialog's application list is read
 * through reflection, the interface flag is checked as a Run value in the local machine registry,
 * and the functionality flag is checked as the daemon's resume flag reached over the comms server.
 * Each read and write uses a new option object, so the assertions show that the state lives
 * outside the objects. They also show that Hotspot and Dispatch share the functionality flag but
 * each has its own interface entry.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Ixledor.Daemon;
using Ixledor.Library;
using Ixledor.Plugin.Comms;
using Ixledor.Restoration;
using Xunit;

namespace Ixledor.Tests
{
    /// <summary>
    /// The startup-options dialog's option classes as the dialog uses them.
    /// </summary>
    [Collection("Daemon")]
    public class StartupOptionsTests
    {
        [Fact]
        public void DialogListsHotspotThenDispatch()
        {
            // LoadApplications is a non-public instance method, so it is invoked by reflection on
            // a new dialog with no arguments.
            List<ApplicationStartupOptions> apps = (List<ApplicationStartupOptions>)typeof(StartupOptionsDialog)
                .GetMethod("LoadApplications", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new StartupOptionsDialog(), null);

            FieldInfo name = typeof(ApplicationStartupOptions).GetField("applicationName", BindingFlags.NonPublic | BindingFlags.Instance);
            // The order matters: Hotspot is listed before Dispatch.
            Assert.Equal(new object[] { "Ixledor Hotspot", "Ixledor Dispatch" }, apps.ConvertAll(app => name.GetValue(app)));
        }

        [Fact]
        public void InterfaceStartupIsTheRunValueOfTheProduct()
        {
            new HotspotStartupOptions().StateInterface = true;

            // Setting the flag writes the GUI's install path as the Run value named "Ixledor
            // Hotspot", and Dispatch's flag stays false.
            Assert.Equal(Directories.Install(BuildVersion.ProductTag) + LibraryFunctions.StartupStrings.InstallSubPathIxledorGui,
                Registry.ReadString(Microsoft.Win32.RegistryHive.LocalMachine, LibraryFunctions.StartupStrings.AutoStartGuiRunRegKey, "Ixledor Hotspot"));
            Assert.True(new HotspotStartupOptions().StateInterface);
            Assert.False(new DispatchStartupOptions().StateInterface);

            // Clears the flag so the Run entry does not outlast the test.
            new HotspotStartupOptions().StateInterface = false;
            Assert.False(new HotspotStartupOptions().StateInterface);
        }

        [Fact]
        public void FunctionalityStartupIsTheDaemonsResumeFlag()
        {
            // The options reach the daemon through a NatCommsHandler served under ProxyAppName;
            // without it the flag cannot be read, as the last test shows.
            DaemonCollection.Publish();
            Server.StartServer(new List<KeyValuePair<string, ICommsHandler>> { new KeyValuePair<string, ICommsHandler>(Comms.ProxyAppName, new NatCommsHandler()) });

            new HotspotStartupOptions().StateFunctionality = true;
            Assert.True(IxledorNOWService.StartupResume);
            // Hotspot and Dispatch read the same flag, so setting one shows in the other.
            Assert.True(new DispatchStartupOptions().StateFunctionality);

            new DispatchStartupOptions().StateFunctionality = false;
            Assert.False(IxledorNOWService.StartupResume);
            Assert.False(new HotspotStartupOptions().StateFunctionality);
        }

        [Fact]
        public void FunctionalityStartupFailsWithItsTextWhenTheServiceIsAway()
        {
            // A server with no sections leaves nothing to answer the request.
            Server.StartServer(new List<KeyValuePair<string, ICommsHandler>>());

            Exception error = Assert.ThrowsAny<Exception>(() => new DispatchStartupOptions().StateFunctionality);
            // The failure carries the fixed startup text as its message and the underlying cause
            // as its inner exception.
            Assert.Equal(LibraryFunctions.StartupStrings.StartupAdapterFunctionalityExceptionGet, error.Message);
            Assert.NotNull(error.InnerException);
        }
    }
}
