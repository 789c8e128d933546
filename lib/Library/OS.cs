using System;

namespace Ixledor.Library
{
    /// <summary>
    /// Windows version checks. Off Windows the stand-ins emulate Windows 7, so that counts as
    /// Windows 7 (not Vista).
    /// </summary>
    public static class OS
    {
        public static bool IsAtLeastWin7()
        {
            return !IsWindows() || Environment.OSVersion.Version >= new Version(6, 1);
        }

        public static bool IsVista()
        {
            Version version = Environment.OSVersion.Version;
            return IsWindows() && version.Major == 6 && version.Minor == 0;
        }

        private static bool IsWindows()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT;
        }
    }
}
