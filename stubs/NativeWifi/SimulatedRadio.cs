// Stand-in for the Windows WLAN API (NativeWifi): the one simulated radio and its hosted network, see README.
using System;
using System.Collections.Generic;
using log4net;

namespace NativeWifi
{
    /// <summary>
    /// Process-wide state of the simulated radio, shared by every WlanClient; the NAT stand-in
    /// reads the public members to list the radio and the hosted network's adapter.
    /// </summary>
    public static class SimulatedRadio
    {
        public static readonly Guid InterfaceGuid = new Guid("6f1d2a3c-8b4e-4c57-9a10-2b3c4d5e6f70");
        public const string Name = "Wireless Network Connection";
        public const string Mac = "00:1f:3b:a4:52:6e";
        public static readonly Guid HostedNetworkAdapterGuid = new Guid("9e8d7c6b-5a49-4382-a1b0-c9d8e7f6a5b4");
        public const string HostedNetworkMac = "02:1f:3b:a4:52:6e";

        /// <summary>Raised (outside the lock) when the hosted network goes active or idle.</summary>
        public static event Action HostedNetworkChanged;

        internal static readonly object Sync = new object();
        internal static readonly ILog Log = LogManager.GetLogger(typeof(SimulatedRadio));
        internal static bool radioOn = true;
        internal static bool hostedEnabled = true;
        internal static bool hostedActive;
        internal static string hostedSsid;
        internal static int hostedMaxPeers = 100;
        internal static string hostedKey;
        internal static readonly Dictionary<string, string> profiles = new Dictionary<string, string>();
        internal static Wlan.WlanConnectionAttributes? connection;

        public static bool RadioOn
        {
            get { lock (Sync) { return radioOn; } }
        }

        public static bool HostedNetworkActive
        {
            get { lock (Sync) { return hostedActive; } }
        }

        /// <summary>
        /// Call inside the lock; returns whether the state changed, so the caller raises the event
        /// after leaving the lock.
        /// </summary>
        internal static bool SetHostedActive(bool active)
        {
            if (hostedActive == active)
            {
                return false;
            }
            hostedActive = active;
            Log.Info("Hosted network " + (active ? "started, SSID " + hostedSsid + ", max peers " + hostedMaxPeers : "stopped"));
            return true;
        }

        internal static void RaiseIf(bool changed)
        {
            Action handler = HostedNetworkChanged;
            if (changed && handler != null)
            {
                handler();
            }
        }
    }
}
