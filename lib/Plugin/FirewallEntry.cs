using System;
using System.Collections.Generic;

namespace Ixledor.Plugin
{
    /// <summary>
    /// A NAT firewall entry a plug-in asks for: an action and the rules it applies to.
    /// </summary>
    public class FirewallEntry
    {
        public Guid GUID;
        public int action;
        public List<FirewallRule> rules = new List<FirewallRule>();
    }

    public class FirewallRule
    {
    }

    public class FirewallPortRule : FirewallRule
    {
        public int port;
    }

    public class FirewallProtocolRule : FirewallRule
    {
        public int protocol;
    }
}
