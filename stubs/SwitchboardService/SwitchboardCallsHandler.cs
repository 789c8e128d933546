// Stands in for the Switchboard sign-in service: its calls (section "RPC2") over in-memory state, see README.
using System;
using Ixledor.Plugin.Comms;
using Ixledor.Switchboard;

namespace Ixledor.SwitchboardService
{
    /// <summary>
    /// Signs this machine's user in to a service on this machine. Login state 2 is logged in, 0
    /// logged out; a logged-in client is connected to the server.
    /// </summary>
    public class SwitchboardCallsHandler : ICommsHandler, ISwitchboardCallsProxy
    {
        private string role = "client";
        private int state;

        /// <summary>
        /// "yes" or "no" as last reported by SetHasInternet; null before that.
        /// </summary>
        public string HasInternet { get; private set; }

        public int SetHasInternet(string yesNo)
        {
            HasInternet = yesNo;
            return 0;
        }

        public string GetServer()
        {
            return Environment.MachineName;
        }

        public string GetRole()
        {
            return role;
        }

        public int SetRole(string role)
        {
            this.role = role;
            return 0;
        }

        public int GetState()
        {
            return state;
        }

        public int Login()
        {
            state = 2;
            return 0;
        }

        public int Logout()
        {
            state = 0;
            return 0;
        }

        /// <summary>
        /// The signed-in users: this machine's user while logged in.
        /// </summary>
        public string[] GetRoster()
        {
            return state == 2 ? new[] { GetUser() + "@" + GetDomain() } : new string[0];
        }

        public string GetUser()
        {
            return Environment.UserName;
        }

        public string GetDomain()
        {
            return Environment.UserDomainName;
        }

        public string[] GetCurrentConnections()
        {
            return state == 2 && role == "client" ? new[] { GetServer() } : new string[0];
        }
    }
}
