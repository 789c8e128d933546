using System;

namespace Ixledor.Daemon
{
    /// <summary>
    /// One client of the hotspot, kept in the save file. MacString is lower-case, colon-separated.
    /// </summary>
    public class IxledorNOWClientData
    {
        public string MacString;
        public string IP;
        public string hostname;
        public string displayName;
        public string vendor;
        public string icon;
        public bool userSetIcon;
        public string vci;
        /// <summary>
        /// A client first seen starts with a copy of the default rights.
        /// </summary>
        public ClientAccessRights accessRights = new ClientAccessRights(IxledorNOWService.DefaultClientAccessRights);
        public DateTime dateconnected;
        public DateTime datefirstseen;
        public ClientState state;
        public ClientState tmpState;
        public ulong secondsConnected;
        public uint totalConnections;
        public int receivedSignalStrength;
    }
}
