// Stand-in for the host firewall object model (gma.Windows.Firewall), see README.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using log4net;

namespace gma.Windows.Firewall
{
    public enum Action
    {
        Allow = 1
    }

    public enum RuleDirection
    {
        In = 1
    }

    public enum Profile
    {
        All = 0x7FFFFFFF
    }

    public class Rule
    {
        public string Name { get; set; }
        public string ApplicationName { get; set; }
        public string Grouping { get; set; }
        public string LocalPorts { get; set; }
        public Action Action { get; set; }
        public RuleDirection Direction { get; set; }
        public bool EdgeTraversal { get; set; }
        public bool Enabled { get; set; }
        public int Profiles { get; set; }
        public int Protocol { get; set; }
    }

    /// <summary>
    /// The host firewall: one in-memory policy for the whole process, every change logged.
    /// </summary>
    public class Policy
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Policy));
        private static readonly object Lock = new object();
        private static readonly List<Rule> rules = new List<Rule>();
        private static bool blockAllInbound;

        public bool BlockAllInboundTraffic
        {
            get
            {
                lock (Lock)
                {
                    return blockAllInbound;
                }
            }
            set
            {
                lock (Lock)
                {
                    blockAllInbound = value;
                }
                Log.Info("firewall: block all inbound traffic " + (value ? "on" : "off"));
            }
        }

        public IList<Rule> Rules
        {
            get
            {
                lock (Lock)
                {
                    return new ReadOnlyCollection<Rule>(new List<Rule>(rules));
                }
            }
        }

        public void AddRule(Rule rule)
        {
            lock (Lock)
            {
                rules.Add(rule);
            }
            Log.Info("firewall: added rule " + rule.Name + " (" + rule.Direction + " " + rule.Action + ", protocol " + rule.Protocol
                + ", ports " + rule.LocalPorts + ", application " + rule.ApplicationName + ")");
        }

        public void RemoveRule(Rule rule)
        {
            int removed;
            lock (Lock)
            {
                removed = rules.RemoveAll(r => r.Name == rule.Name);
            }
            Log.Info("firewall: removed rule " + rule.Name + " (" + removed + " entries)");
        }
    }
}
