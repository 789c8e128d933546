namespace Ixledor.Switchboard
{
    /// <summary>
    /// The calls of the local Switchboard service (comms section "RPC2"). Login state 2 is logged
    /// in.
    /// </summary>
    public interface ISwitchboardCallsProxy
    {
        int SetHasInternet(string yesNo);
        string GetServer();
        string GetRole();
        int SetRole(string role);
        int GetState();
        int Login();
        int Logout();
        string[] GetRoster();
        string GetUser();
        string GetDomain();
        string[] GetCurrentConnections();
    }
}

namespace Ixledor.Warps
{
}
