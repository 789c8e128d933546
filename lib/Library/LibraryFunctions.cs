/*
 * Holds the startup-options dialog's fixed texts, registry path and executable names; the shutdown
 * commands are built from the executable-name constants, so changing a name also changes which
 * process they target.
 */
namespace Ixledor.Library
{
    public class LibraryFunctions
    {
        /// <summary>
        /// Texts and paths of the startup-options dialog.
        /// </summary>
        public static class StartupStrings
        {
            /// <summary>
            /// HotspotStartupOptions reads, writes and deletes its GUI autostart value under this
            /// key in LocalMachine, with the theme's long name as the value name.
            /// </summary>
            public const string AutoStartGuiRunRegKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            public const string InstallSubPathIxledorGui = "Ixledor Hotspot.exe";
            public const string InstallSubPathDispatchGui = "Ixledor Dispatch.exe";
            public const string AutoStartResume = "Resume the hotspot when the computer starts";
            public const string AutoStartList = "Resume the saved connection list when the computer starts";
            public const string AutoStartSystray = "Start the program in the notification area at logon";
            /// <summary>
            /// Used as the wrapper message for both failed reads and failed writes.
            /// </summary>
            public const string StartupAdapterFunctionalityExceptionGet = "Could not reach the service to read or change the startup setting";
            /// <summary>
            /// taskkill without /F posts WM_CLOSE to the program's windows, asking it to close.
            /// </summary>
            public const string HwndCommandIxledorShutdown = "taskkill /IM \"" + InstallSubPathIxledorGui + "\"";
            public const string HwndCommandDispatchShutdown = "taskkill /IM \"" + InstallSubPathDispatchGui + "\"";
        }
    }
}
