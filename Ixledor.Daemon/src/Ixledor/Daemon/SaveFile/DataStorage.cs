/*
 * A flat set of hotspot and client fields with defaults. It overlaps HotspotSettings but carries
 * no data-contract attributes.
 */
using IxledorTheme;
using System.Collections.Generic;

namespace Ixledor.Daemon.SaveFile
{
    public class DataStorage
    {
        public string ssid;
        public string password;
        public bool internet;
        public string internetGuid;
        public string currentAPGuid;
        public SharingMode currentAPMode;
        public int maxClients;
        public bool running;
        public NxDomainState nxDomain;
        public bool useUPnPServer;
        public bool useUPnPForwarding;
        public List<IxledorNOWClientData> clientList;

        /// <summary>
        /// Defaults match HotspotSettings, except that internetGuid starts empty instead of coming
        /// from the theme. It adds nxDomain ON and sets both UPnP flags to true, and clientList
        /// starts as an empty list.
        /// </summary>
        public DataStorage()
        {
            clientList = new List<IxledorNOWClientData>();

            ssid = ThemeProvider.GetCurrentTheme().DefaultSsid;
            password = string.Empty;
            currentAPGuid =  string.Empty;
            currentAPMode = new SharingMode(SharingType.AP, EncryptionMethod.WPA2);
            maxClients = 10;
            running = false;
            internet = true;
            internetGuid = "";
            nxDomain = NxDomainState.ON;
            useUPnPServer = true;
            useUPnPForwarding = true;
        }
    }
}
