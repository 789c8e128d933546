// Stand-in for the network filter driver API (NdisApiWrapper), see README.
using System;

namespace NdisApiWrapper
{
    /// <summary>
    /// The filter driver is emulated as installed and loaded, so the hotspot can start.
    /// </summary>
    public static class Ndisapi
    {
        public static IntPtr OpenFilterDriver(string driverName)
        {
            return new IntPtr(1);
        }

        public static bool IsDriverLoaded(IntPtr handle)
        {
            return handle != IntPtr.Zero;
        }

        public static void CloseFilterDriver(IntPtr handle)
        {
        }
    }
}
