/*
 * Holds the hotspot configuration exchanged through data contracts, with every field marked
 * DataMember and given a default on construction.
 */
using System.Runtime.Serialization;
using Ixledor.MainApp.Settings;
using IxledorTheme;

namespace Ixledor.Daemon
{
    [DataContract]
    public class HotspotSettings
    {
        [DataMember]
        public string ssid;
        [DataMember]
        public string password;
        [DataMember]
        public bool internet;
        [DataMember]
        public string internetGuid;
        [DataMember]
        public string currentAPGuid;
        [DataMember]
        public SharingMode currentAPMode;
        [DataMember]
        public int maxClients;
        [DataMember]
        public bool ConfiguredToRun;
        [DataMember]
        public uint autoOffTimeout;

        /// <summary>
        /// SSID and internet selection come from the current theme, through two separate
        /// GetCurrentTheme calls. Password and access point GUID start empty, the mode is AP with
        /// WPA2, maxClients is 10, internet is on, ConfiguredToRun is false and autoOffTimeout is
        /// 120.
        /// </summary>
        public HotspotSettings()
        {
            ssid = ThemeProvider.GetCurrentTheme().DefaultSsid;
            password = string.Empty;
            currentAPGuid = string.Empty;
            currentAPMode = new SharingMode(SharingType.AP, EncryptionMethod.WPA2);
            maxClients = 10;
            ConfiguredToRun = false;
            internet = true;
            internetGuid = ThemeProvider.GetCurrentTheme().DefaultInternetSelection;
            autoOffTimeout = 120;
        }
    }
}
