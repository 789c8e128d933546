// Stand-in for the Windows WLAN API (NativeWifi): the client and its one simulated radio, see README.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using S = NativeWifi.SimulatedRadio;

namespace NativeWifi
{
    /// <summary>
    /// Every client sees the same simulated radio (see SimulatedRadio). Results follow the native
    /// API: 0 or a Win32 error code, and a hosted-network reason.
    /// </summary>
    public class WlanClient : IDisposable
    {
        private const int ERROR_INVALID_PARAMETER = 87;
        private const int ERROR_ALREADY_EXISTS = 183;
        private const int ERROR_NOT_FOUND = 1168;
        private const int ERROR_INVALID_STATE = 5023;

        public WlanInterface[] Interfaces
        {
            // Always a single interface, the simulated radio, whatever adapters the machine has;
            // each read builds a new WlanInterface over the same shared state.
            get { return new[] { new WlanInterface() }; }
        }

        public WlanInterface Interface(Guid interfaceGuid)
        {
            if (interfaceGuid != S.InterfaceGuid)
            {
                throw new ArgumentException("No wireless interface " + interfaceGuid);
            }
            return new WlanInterface();
        }

        /// <summary>
        /// Nothing to release, as no native WLAN handle is opened here.
        /// </summary>
        public void Dispose()
        {
        }

        public int WlanHostedNetworkQueryStatus(out Wlan.WlanHostedNetworkStatusHeader status, out List<Wlan.WlanHostedNetworkPeerState> peers)
        {
            lock (S.Sync)
            {
                status = new Wlan.WlanHostedNetworkStatusHeader();
                // The state is checked in order: active comes first, then enabled with the radio
                // on gives idle, and anything else gives unavailable. For example, enabled with
                // the radio off reads unavailable. The call always returns 0.
                status.HostedNetworkState = S.hostedActive ? Wlan.WlanHostedNetworkState.wlan_hosted_network_active
                    : S.hostedEnabled && S.radioOn ? Wlan.WlanHostedNetworkState.wlan_hosted_network_idle
                    : Wlan.WlanHostedNetworkState.wlan_hosted_network_unavailable;
                status.IPDeviceID = S.hostedEnabled ? S.HostedNetworkAdapterGuid : Guid.Empty;
                peers = S.hostedActive ? ReadStations(S.hostedMaxPeers) : new List<Wlan.WlanHostedNetworkPeerState>();
            }
            return 0;
        }

        /// <summary>
        /// The associated stations: the MAC addresses listed one per line in the file named by
        /// IXLEDOR_WLAN_STATIONS; lines that are not a MAC address are skipped.
        /// </summary>
        private static List<Wlan.WlanHostedNetworkPeerState> ReadStations(int maxPeers)
        {
            List<Wlan.WlanHostedNetworkPeerState> peers = new List<Wlan.WlanHostedNetworkPeerState>();
            string path = Environment.GetEnvironmentVariable("IXLEDOR_WLAN_STATIONS");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return peers;
            }
            foreach (string line in File.ReadAllLines(path))
            {
                // Separators are stripped before matching, so "00-1F-3B-A4-52-6E" becomes
                // "001F3BA4526E" and gives the bytes 0x00, 0x1F, 0x3B, 0xA4, 0x52, 0x6E; lines
                // after maxPeers entries are skipped.
                string hex = Regex.Replace(line, "[\\s:-]", "");
                if (peers.Count < maxPeers && Regex.IsMatch(hex, "^[0-9A-Fa-f]{12}$"))
                {
                    Wlan.WlanHostedNetworkPeerState peer = new Wlan.WlanHostedNetworkPeerState();
                    peer.PeerMacAddress = Enumerable.Range(0, 6).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
                    peers.Add(peer);
                }
            }
            return peers;
        }

        public int WlanHostedNetworkGetEnabled(out bool enabled)
        {
            lock (S.Sync)
            {
                enabled = S.hostedEnabled;
            }
            return 0;
        }

        public int WlanHostedNetworkSetEnabled(out Wlan.WlanHostedNetworkReason reason, bool enabled)
        {
            bool changed;
            lock (S.Sync)
            {
                S.hostedEnabled = enabled;
                // Disabling also stops an active hosted network; the && short-circuits, so
                // enabling never touches the active flag.
                changed = !enabled && S.SetHostedActive(false);
                S.Log.Info("Hosted network " + (enabled ? "enabled" : "disabled"));
            }
            S.RaiseIf(changed);
            reason = Wlan.WlanHostedNetworkReason.wlan_hosted_network_reason_success;
            return 0;
        }

        /// <summary>
        /// Configures the connection settings only where none are set yet, as the native call does.
        /// </summary>
        public int WlanHostedNetworkInitSettings(out Wlan.WlanHostedNetworkReason reason)
        {
            lock (S.Sync)
            {
                if (S.hostedSsid == null)
                {
                    S.hostedSsid = Environment.MachineName;
                    S.Log.Info("Hosted network SSID initialised to " + S.hostedSsid);
                }
            }
            reason = Wlan.WlanHostedNetworkReason.wlan_hosted_network_reason_success;
            return 0;
        }

        public int WlanHostedNetworkForceStart(out Wlan.WlanHostedNetworkReason reason)
        {
            bool changed;
            lock (S.Sync)
            {
                if (!S.hostedEnabled || !S.radioOn)
                {
                    reason = Wlan.WlanHostedNetworkReason.wlan_hosted_network_reason_interface_unavailable;
                    return ERROR_INVALID_STATE;
                }
                changed = S.SetHostedActive(true);
            }
            S.RaiseIf(changed);
            reason = Wlan.WlanHostedNetworkReason.wlan_hosted_network_reason_success;
            return 0;
        }

        public int WlanHostedNetworkForceStop(out Wlan.WlanHostedNetworkReason reason)
        {
            bool changed;
            lock (S.Sync)
            {
                changed = S.SetHostedActive(false);
            }
            S.RaiseIf(changed);
            reason = Wlan.WlanHostedNetworkReason.wlan_hosted_network_reason_success;
            return 0;
        }

        public int WlanHostedNetworkSetConnectionProperties(out Wlan.WlanHostedNetworkReason reason, string ssid, int maxPeers)
        {
            // Length counts UTF-8 bytes, so eleven three-byte characters (33 bytes) fail even
            // though the string has only eleven characters.
            if (string.IsNullOrEmpty(ssid) || Encoding.UTF8.GetByteCount(ssid) > 32 || maxPeers < 1)
            {
                reason = Wlan.WlanHostedNetworkReason.wlan_hosted_network_reason_bad_parameters;
                return ERROR_INVALID_PARAMETER;
            }
            lock (S.Sync)
            {
                S.hostedSsid = ssid;
                S.hostedMaxPeers = maxPeers;
                S.Log.Info("Hosted network SSID " + ssid + ", max peers " + maxPeers);
            }
            reason = Wlan.WlanHostedNetworkReason.wlan_hosted_network_reason_success;
            return 0;
        }

        /// <summary>
        /// A pass phrase has 8 to 63 characters. The key is kept in memory only, so persistent
        /// makes no difference here.
        /// </summary>
        public int WlanHostedNetworkSetSecondaryKey(string key, bool isPassPhrase, bool persistent, out Wlan.WlanHostedNetworkReason reason)
        {
            if (key == null || (isPassPhrase && (key.Length < 8 || key.Length > 63)))
            {
                reason = Wlan.WlanHostedNetworkReason.wlan_hosted_network_reason_bad_parameters;
                return ERROR_INVALID_PARAMETER;
            }
            lock (S.Sync)
            {
                S.hostedKey = key;
                S.Log.Info("Hosted network key set");
            }
            reason = Wlan.WlanHostedNetworkReason.wlan_hosted_network_reason_success;
            return 0;
        }

        public static string GetStringForHostedNetworkReasonCode(Wlan.WlanHostedNetworkReason reason)
        {
            return reason.ToString().Replace("wlan_hosted_network_reason_", "").Replace('_', ' ');
        }

        public static Wlan.Dot11Ssid GetSSIDForString(string ssid)
        {
            Wlan.Dot11Ssid result = new Wlan.Dot11Ssid();
            result.SSID = new byte[32];
            // An SSID over 32 UTF-8 bytes makes Encoding.GetBytes throw ArgumentException, because
            // the buffer is fixed at 32; a null SSID throws as well.
            result.SSIDLength = (uint)Encoding.UTF8.GetBytes(ssid, 0, ssid.Length, result.SSID, 0);
            return result;
        }

        /// <summary>
        /// Lower-case, colon-separated, e.g. "00:1f:3b:a4:52:6e".
        /// </summary>
        public static string GetStringForMAC(byte[] mac)
        {
            return string.Join(":", mac.Select(b => b.ToString("x2")));
        }

        public class WlanInterface
        {
            internal WlanInterface()
            {
            }

            public Guid InterfaceGuid
            {
                get { return S.InterfaceGuid; }
            }

            /// <summary>
            /// Switching the radio off drops the ad-hoc network and stops the hosted network.
            /// </summary>
            public bool RadioSoftwareState
            {
                get { return S.RadioOn; }
                set
                {
                    bool changed;
                    lock (S.Sync)
                    {
                        S.radioOn = value;
                        if (!value)
                        {
                            S.connection = null;
                        }
                        changed = !value && S.SetHostedActive(false);
                        S.Log.Info("Radio switched " + (value ? "on" : "off"));
                    }
                    S.RaiseIf(changed);
                }
            }

            public bool RadioHardwareState
            {
                // Always true, since the simulated radio has no hardware switch.
                get { return true; }
            }

            public bool GetHostedNetworkSupport()
            {
                return true;
            }

            public Wlan.DOT11_AUTH_CIPHER_PAIR[] GetAdHocAuthCipherPairs()
            {
                Wlan.DOT11_AUTH_CIPHER_PAIR open = new Wlan.DOT11_AUTH_CIPHER_PAIR();
                open.AuthAlgoId = Wlan.DOT11_AUTH_ALGORITHM.DOT11_AUTH_ALGO_80211_OPEN;
                open.CipherAlgoId = Wlan.DOT11_CIPHER_ALGORITHM.DOT11_CIPHER_ALGO_NONE;
                Wlan.DOT11_AUTH_CIPHER_PAIR wep = open;
                wep.CipherAlgoId = Wlan.DOT11_CIPHER_ALGORITHM.DOT11_CIPHER_ALGO_WEP;
                return new[] { open, wep };
            }

            /// <summary>
            /// The profile is stored under the name in its XML, or under the text itself when it is
            /// not XML with a name (the code's profile templates are hidden strings); empty text
            /// gives INVALID_PROFILE_SCHEMA.
            /// </summary>
            public Wlan.WlanReasonCode SetProfile(Wlan.WlanProfileFlags flags, string profileXml, bool overwrite)
            {
                if (string.IsNullOrEmpty(profileXml))
                {
                    return Wlan.WlanReasonCode.INVALID_PROFILE_SCHEMA;
                }
                string key = profileXml;
                try
                {
                    XmlDocument document = new XmlDocument();
                    document.LoadXml(profileXml);
                    XmlNode name = document.DocumentElement.SelectSingleNode("*[local-name()='name']");
                    if (name != null && name.InnerText.Length > 0)
                    {
                        key = name.InnerText;
                    }
                }
                catch (XmlException)
                {
                }
                lock (S.Sync)
                {
                    if (!overwrite && S.profiles.ContainsKey(key))
                    {
                        throw new Win32Exception(ERROR_ALREADY_EXISTS);
                    }
                    S.profiles[key] = profileXml;
                }
                S.Log.Info("Profile " + key + " stored");
                return Wlan.WlanReasonCode.Success;
            }

            /// <summary>
            /// Only ad-hoc (Independent) networks can be formed, under the given profile name and
            /// SSID; the BSSID is the first one given, else a random locally administered one.
            /// </summary>
            public void Connect(Wlan.WlanConnectionMode mode, Wlan.Dot11BssType bssType, string profileName, Wlan.Dot11Ssid ssid, Wlan.DOT11_BSSID_LIST bssids)
            {
                byte[] bssid = Guid.NewGuid().ToByteArray().Take(6).ToArray();
                // This clears the multicast bit and sets the locally administered bit, so 0x3F
                // becomes 0x3E; the random bytes are replaced when the BSSID list has entries.
                bssid[0] = (byte)((bssid[0] & 0xFC) | 0x02);
                if (bssids.uNumOfEntries > 0)
                {
                    bssid = bssids.BSSIDs[0].Dot11MacAddress;
                }
                lock (S.Sync)
                {
                    if (!S.radioOn)
                    {
                        throw new Win32Exception(ERROR_INVALID_STATE);
                    }
                    // The mode is ignored and profileName need not name a stored profile; only the
                    // radio and the BSS type are checked.
                    if (bssType != Wlan.Dot11BssType.Independent)
                    {
                        throw new Win32Exception(ERROR_NOT_FOUND);
                    }
                    Wlan.WlanConnectionAttributes attributes = new Wlan.WlanConnectionAttributes();
                    attributes.profileName = profileName;
                    attributes.wlanAssociationAttributes.dot11BssType = bssType;
                    attributes.wlanAssociationAttributes.dot11Bssid = bssid;
                    S.connection = attributes;
                }
                S.Log.Info("Ad-hoc network " + Encoding.UTF8.GetString(ssid.SSID, 0, (int)ssid.SSIDLength) + " formed with profile " + profileName + ", BSSID " + GetStringForMAC(bssid));
            }

            public void Disconnect()
            {
                lock (S.Sync)
                {
                    S.connection = null;
                }
                S.Log.Info("Disconnected");
            }

            /// <summary>
            /// The simulated radio has no adapter of the operating system, so this is null.
            /// </summary>
            public System.Net.NetworkInformation.NetworkInterface NetworkInterface
            {
                get { return null; }
            }

            public Wlan.WlanProfileInfo[] GetProfiles()
            {
                lock (S.Sync)
                {
                    return S.profiles.Keys.Select(n => new Wlan.WlanProfileInfo { profileName = n }).ToArray();
                }
            }

            public string GetProfileXml(string profileName)
            {
                lock (S.Sync)
                {
                    string xml;
                    if (!S.profiles.TryGetValue(profileName, out xml))
                    {
                        throw new Win32Exception(ERROR_NOT_FOUND);
                    }
                    return xml;
                }
            }

            public void DeleteProfile(string profileName)
            {
                lock (S.Sync)
                {
                    if (!S.profiles.Remove(profileName))
                    {
                        throw new Win32Exception(ERROR_NOT_FOUND);
                    }
                }
                S.Log.Info("Profile " + profileName + " deleted");
            }

            /// <summary>
            /// Throws when the interface is not connected.
            /// </summary>
            public Wlan.WlanConnectionAttributes CurrentConnection
            {
                get
                {
                    lock (S.Sync)
                    {
                        if (S.connection == null)
                        {
                            throw new Win32Exception(ERROR_INVALID_STATE);
                        }
                        return S.connection.Value;
                    }
                }
            }

            public Wlan.Dot11BssType BssType
            {
                // Only logs the value; no interface setting changes.
                set { S.Log.Info("BSS type set to " + value); }
            }

            public Wlan.WlanInterfaceState InterfaceState
            {
                get
                {
                    lock (S.Sync)
                    {
                        // Only two states arise: ad-hoc formed while a connection is stored, else
                        // disconnected. A running hosted network does not count.
                        return S.connection == null ? Wlan.WlanInterfaceState.Disconnected : Wlan.WlanInterfaceState.AdHocNetworkFormed;
                    }
                }
            }
        }
    }
}
