using System.Collections.Generic;

namespace Ixledor.Daemon
{
    /// <summary>
    /// Owns the list of known clients.
    /// </summary>
    public static class ClientServices
    {
        /// <summary>
        /// The most clients kept; beyond it the longest-gone disconnected clients are dropped.
        /// </summary>
        public const int MaxClients = 100;

        private static List<IxledorNOWClientData> clientList = new List<IxledorNOWClientData>();

        public static List<IxledorNOWClientData> GetClientList()
        {
            return clientList;
        }

        public static void SetClientList(List<IxledorNOWClientData> clients)
        {
            clientList = clients ?? new List<IxledorNOWClientData>();
        }

        /// <summary>
        /// True when clients were removed.
        /// </summary>
        public static bool shrinkClientList()
        {
            List<IxledorNOWClientData> gone = clientList.FindAll(c => c.state != ClientState.Connected);
            gone.Sort((a, b) => a.dateconnected.CompareTo(b.dateconnected));
            int excess = clientList.Count - MaxClients;
            for (int i = 0; i < excess && i < gone.Count; i++)
            {
                clientList.Remove(gone[i]);
            }
            return excess > 0 && gone.Count > 0;
        }
    }
}
