// Stand-in for the Windows WLAN API (NativeWifi): its native structs and enums, see README.
using System;
using System.Runtime.InteropServices;

namespace NativeWifi
{
    public static class Wlan
    {
        public enum WlanHostedNetworkState
        {
            wlan_hosted_network_unavailable = 0,
            wlan_hosted_network_idle = 1,
            wlan_hosted_network_active = 2
        }

        /// <summary>
        /// Only some of the native hosted-network reason codes are listed; the ones kept have their
        /// native values, so 3 to 11 are absent.
        /// </summary>
        public enum WlanHostedNetworkReason
        {
            wlan_hosted_network_reason_success = 0,
            wlan_hosted_network_reason_unspecified = 1,
            wlan_hosted_network_reason_bad_parameters = 2,
            wlan_hosted_network_reason_interface_unavailable = 12
        }

        /// <summary>
        /// The native status structure also carries the PHY type, channel frequency, peer count and
        /// peer list; here the peers come back separately from WlanHostedNetworkQueryStatus.
        /// </summary>
        public struct WlanHostedNetworkStatusHeader
        {
            public WlanHostedNetworkState HostedNetworkState;
            public Guid IPDeviceID;
        }

        public struct WlanHostedNetworkPeerState
        {
            public byte[] PeerMacAddress;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NDIS_OBJECT_HEADER
        {
            public byte Type;
            public byte Revision;
            public ushort Size;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DOT11_MAC_ADDRESS
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] Dot11MacAddress;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct DOT11_BSSID_LIST
        {
            public NDIS_OBJECT_HEADER Header;
            public uint uNumOfEntries;
            public uint uTotalNumOfEntries;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public DOT11_MAC_ADDRESS[] BSSIDs;
        }

        public enum DOT11_AUTH_ALGORITHM
        {
            DOT11_AUTH_ALGO_80211_OPEN = 1
        }

        public enum DOT11_CIPHER_ALGORITHM
        {
            DOT11_CIPHER_ALGO_NONE = 0x00,
            DOT11_CIPHER_ALGO_WEP = 0x101
        }

        public struct DOT11_AUTH_CIPHER_PAIR
        {
            public DOT11_AUTH_ALGORITHM AuthAlgoId;
            public DOT11_CIPHER_ALGORITHM CipherAlgoId;
        }

        public enum Dot11BssType
        {
            Infrastructure = 1,
            Independent = 2,
            Any = 3
        }

        public struct Dot11Ssid
        {
            public uint SSIDLength;
            public byte[] SSID;
        }

        public enum WlanConnectionMode
        {
            Profile = 0
        }

        /// <summary>
        /// Only three of the native interface states appear, with their native values; states such
        /// as not ready or associating are absent.
        /// </summary>
        public enum WlanInterfaceState
        {
            Connected = 1,
            AdHocNetworkFormed = 2,
            Disconnected = 4
        }

        public enum WlanProfileFlags
        {
            AllUser = 0
        }

        public enum WlanReasonCode
        {
            Success = 0,
            INVALID_PROFILE_SCHEMA = 0x80001
        }

        public struct WlanProfileInfo
        {
            public string profileName;
        }

        public struct WlanAssociationAttributes
        {
            public Dot11BssType dot11BssType;
            public byte[] dot11Bssid;
        }

        public struct WlanConnectionAttributes
        {
            public string profileName;
            public WlanAssociationAttributes wlanAssociationAttributes;
        }
    }
}
