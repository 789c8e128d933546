/*
 * Adds or removes one Windows Firewall rule that lets the installed Ixledor.exe accept inbound
 * connections on local port 8080 in every profile. Each method builds the same rule description,
 * wraps it in a read-only collection and passes it to the library firewall wrapper. Any exception
 * is logged and swallowed, so callers get no signal of failure.
 */
using System;
using System.Collections.Generic;
using log4net;
using gma.Windows.Firewall;
using System.Collections.ObjectModel;

using Ixledor.Library;

sealed class FirewallRuleInstaller
{
    protected static readonly ILog Log = log4net.LogManager.GetLogger(typeof(FirewallRuleInstaller));

    internal static void RemoveInstallerRules()
    {
        try
        {
            // The rule is rebuilt here field for field like the one in AddInstallerRules; if
            // either copy changes, keep the two in step so both calls describe the same rule.
            Rule ruleOverrideDNS = new Rule();
            ruleOverrideDNS.Name = "__Ixledor Override DNS";
            ruleOverrideDNS.Action = gma.Windows.Firewall.Action.Allow;
            ruleOverrideDNS.ApplicationName = Directories.Install(Ixledor.BuildVersion.ProductTag) + "\\Ixledor.exe";
            ruleOverrideDNS.Direction = RuleDirection.In;
            ruleOverrideDNS.EdgeTraversal = false;
            ruleOverrideDNS.Enabled = true;
            ruleOverrideDNS.Grouping = "Ixledor";
            ruleOverrideDNS.Profiles = (int)Profile.All;
            // Protocol 6 is TCP in the IANA protocol numbers, so the rule covers only TCP traffic
            // to port 8080.
            ruleOverrideDNS.Protocol = 6;
            ruleOverrideDNS.LocalPorts = "8080";

            List<Rule> firewallRules = new List<Rule> { ruleOverrideDNS };
            ReadOnlyCollection<Rule> rules = new ReadOnlyCollection<Rule>(firewallRules);

            Ixledor.Library.Firewall.RemoveFirewallRules(rules);
            Log.Debug("Removed firewall rule using controlled wrapper");
        }
        catch (Exception ex)
        {
            Log.Error("Could not remove the installer's firewall rule", ex);
        }
    }

    internal static void AddInstallerRules()
    {
        try
        {
            Rule ruleOverrideDNS = new Rule();
            ruleOverrideDNS.Name = "__Ixledor Override DNS";
            ruleOverrideDNS.Action = gma.Windows.Firewall.Action.Allow;
            ruleOverrideDNS.ApplicationName = Directories.Install(Ixledor.BuildVersion.ProductTag) + "\\Ixledor.exe";
            ruleOverrideDNS.Direction = RuleDirection.In;
            ruleOverrideDNS.EdgeTraversal = false;
            ruleOverrideDNS.Enabled = true;
            ruleOverrideDNS.Grouping = "Ixledor";
            ruleOverrideDNS.Profiles = (int)Profile.All;
            ruleOverrideDNS.Protocol = 6;
            ruleOverrideDNS.LocalPorts = "8080";
            List<Rule> firewallRules = new List<Rule> { ruleOverrideDNS };
            ReadOnlyCollection<Rule> rules = new ReadOnlyCollection<Rule>(firewallRules);

            Ixledor.Library.Firewall.AddFirewallRules(rules);
            Log.Debug("Added firewall rule using controlled wrapper");
        }
        catch (Exception ex)
        {
            Log.Error("Could not add the installer's firewall rule", ex);
        }
    }
}
