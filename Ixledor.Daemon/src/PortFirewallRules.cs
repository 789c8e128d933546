/*
 * A list of two inbound UDP allow rules, DNS on port 53 and DHCP on port 67, built through
 * InboundRule, which StagedFirewallRules also uses.
 */
using System.Collections.Generic;
using gma.Windows.Firewall;

/// <summary>
/// The ports the hotspot serves its clients on: DNS and DHCP.
/// </summary>
internal sealed class PortFirewallRules : List<Rule>
{
    public PortFirewallRules()
    {
        Add(InboundRule("Ixledor DNS", 17, "53"));
        Add(InboundRule("Ixledor DHCP", 17, "67"));
    }

    /// <summary>
    /// Builds an enabled allow rule for every profile in the "Ixledor" group. protocol is the IP
    /// protocol number: 17 for UDP, 6 for TCP.
    /// </summary>
    internal static Rule InboundRule(string name, int protocol, string ports)
    {
        Rule rule = new Rule();
        rule.Name = name;
        rule.Action = Action.Allow;
        rule.Direction = RuleDirection.In;
        rule.Enabled = true;
        rule.Grouping = "Ixledor";
        rule.Profiles = (int)Profile.All;
        rule.Protocol = protocol;
        rule.LocalPorts = ports;
        return rule;
    }
}
