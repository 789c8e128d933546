/*
 * Changes the host firewall through the gma.Windows.Firewall Policy. Callers pass either ready
 * rules or an executable path, which ProgramRule turns into one rule. Apply then adds or removes
 * each rule, logs any exception and reports it as false.
 */
using System;
using System.Collections.Generic;
using gma.Windows.Firewall;
using log4net;

namespace Ixledor.Library
{
    /// <summary>
    /// Adds and removes host-firewall rules; false when the firewall refuses a change.
    /// </summary>
    public static class Firewall
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Firewall));

        private const int AnyProtocol = 256;

        public static bool AddFirewallRules(IEnumerable<Rule> rules)
        {
            return Apply(rules, true);
        }

        public static bool RemoveFirewallRules(IEnumerable<Rule> rules)
        {
            return Apply(rules, false);
        }

        public static bool AllowProgramThroughFirewall(string ruleName, string exePath)
        {
            return Apply(ProgramRule(ruleName, exePath), true);
        }

        public static bool RemoveProgramThroughFirewall(string ruleName, string exePath)
        {
            return Apply(ProgramRule(ruleName, exePath), false);
        }

        /// <summary>
        /// Builds an enabled inbound allow rule for the executable on every profile and any
        /// protocol, grouped under the product tag; adding and removing build it the same way from
        /// the same name and path.
        /// </summary>
        private static Rule[] ProgramRule(string ruleName, string exePath)
        {
            Rule rule = new Rule();
            rule.Name = ruleName;
            rule.ApplicationName = exePath;
            rule.Grouping = BuildVersion.ProductTag;
            rule.Action = gma.Windows.Firewall.Action.Allow;
            rule.Direction = RuleDirection.In;
            rule.Enabled = true;
            rule.Profiles = (int)Profile.All;
            rule.Protocol = AnyProtocol;
            return new Rule[] { rule };
        }

        /// <summary>
        /// Rules are applied in enumeration order. The first exception stops the loop, and nothing
        /// here undoes the rules already applied, so false can follow a partial change.
        /// </summary>
        private static bool Apply(IEnumerable<Rule> rules, bool add)
        {
            try
            {
                Policy policy = new Policy();
                foreach (Rule rule in rules)
                {
                    if (add)
                    {
                        policy.AddRule(rule);
                    }
                    else
                    {
                        policy.RemoveRule(rule);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Firewall change failed", ex);
                return false;
            }
        }
    }
}
