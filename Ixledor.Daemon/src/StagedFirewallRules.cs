using System.Collections.Generic;
using gma.Windows.Firewall;

/// <summary>
/// The rules that stand only while the hotspot runs: the DNS-override page and DNS over TCP.
/// </summary>
internal sealed class StagedFirewallRules : List<Rule>
{
    public StagedFirewallRules()
    {
        Add(PortFirewallRules.InboundRule("Ixledor DNS Override Page", 6, "8080"));
        Add(PortFirewallRules.InboundRule("Ixledor DNS TCP", 6, "53"));
    }
}
