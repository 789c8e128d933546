using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using Ixledor.Daemon;
using log4net;

/// <summary>
/// The NXDOMAIN (DNS hijack) settings, the helper program that serves them, and the client
/// details it learns.
/// </summary>
internal static class DnsHijackMonitor
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(DnsHijackMonitor));

    private static NxDomainState nxDomainState = NxDomainState.ON;
    private static string resolvedIp = string.Empty;

    /// <summary>
    /// Counts the changes of the NXDOMAIN settings.
    /// </summary>
    public static uint ConfigRevision;

    public static string HelperPath = "IxledorDnsHelper.exe";

    public static NxDomainState GetNxDomainState()
    {
        return nxDomainState;
    }

    public static void SetNxDomainState(NxDomainState state)
    {
        if (state != nxDomainState) ConfigRevision++;
        nxDomainState = state;
    }

    public static string GetResolvedIp()
    {
        return resolvedIp;
    }

    public static void SetResolvedIp(string ip)
    {
        if (ip != resolvedIp) ConfigRevision++;
        resolvedIp = ip;
    }

    public static void KillHelper()
    {
        foreach (Process helper in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(HelperPath)))
        {
            try
            {
                Log.Debug("stopping the DNS helper " + helper.Id);
                helper.Kill();
            }
            catch (Exception ex)
            {
                Log.Error("could not stop the DNS helper", ex);
            }
        }
    }

    /// <summary>
    /// Fills in the host name of each connected client whose address is known.
    /// </summary>
    public static void UpdateClientDetails(List<IxledorNOWClientData> clients)
    {
        foreach (IxledorNOWClientData client in clients)
        {
            if (client.state != ClientState.Connected || string.IsNullOrEmpty(client.IP) || !string.IsNullOrEmpty(client.hostname))
            {
                continue;
            }
            try
            {
                client.hostname = Dns.GetHostEntry(client.IP).HostName;
            }
            catch (Exception)
            {
                // The name stays unknown.
            }
        }
    }
}
