// Stand-in for the NAT driver library (Ixledor.NAT): its client firewall (block lists and plug-in entries), see README.
using System;
using System.Collections.Generic;
using log4net;

namespace Ixledor.NAT
{
    /// <summary>
    /// Keeps the rules in memory: a default block for all clients, blocks per client MAC, and
    /// plug-in entries (an action with port and protocol rules) by GUID.
    /// </summary>
    public static class FirewallControl
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FirewallControl));
        private static readonly object Sync = new object();
        private static bool[] blockAll = new bool[2];
        private static readonly Dictionary<string, bool[]> clientBlocks = new Dictionary<string, bool[]>();
        private static readonly Dictionary<Guid, Entry> entries = new Dictionary<Guid, Entry>();

        private class Entry
        {
            public int Action;
            public readonly List<int> Ports = new List<int>();
            public readonly List<int> Protocols = new List<int>();
        }

        public static void ClearBlockList()
        {
            lock (Sync)
            {
                blockAll = new bool[2];
                clientBlocks.Clear();
            }
            Log.Info("Block list cleared");
        }

        public static void BlockAll(bool blockInternet, bool blockLocal)
        {
            lock (Sync)
            {
                blockAll = new[] { blockInternet, blockLocal };
            }
            Log.Info("All clients: block internet " + blockInternet + ", block local " + blockLocal);
        }

        public static void BlockClient(string mac, bool blockInternet, bool blockLocal)
        {
            lock (Sync)
            {
                clientBlocks[mac] = new[] { blockInternet, blockLocal };
            }
            Log.Info("Client " + mac + ": block internet " + blockInternet + ", block local " + blockLocal);
        }

        public static void ClearBlockListOf(string mac)
        {
            lock (Sync)
            {
                clientBlocks.Remove(mac);
            }
            Log.Info("Block list of client " + mac + " cleared");
        }

        /// <summary>
        /// Drops the per-client blocks (they are set again when a client connects); the default
        /// block and the plug-in entries stay.
        /// </summary>
        public static void FlushFirewall()
        {
            lock (Sync)
            {
                clientBlocks.Clear();
            }
            Log.Info("Firewall flushed");
        }

        public static void AddFirewallEntry(Guid guid, int action)
        {
            lock (Sync)
            {
                entries[guid] = new Entry { Action = action };
            }
            Log.Info("Firewall entry " + guid + " added, action " + action);
        }

        public static void RemoveFirewallEntry(Guid guid)
        {
            lock (Sync)
            {
                entries.Remove(guid);
            }
            Log.Info("Firewall entry " + guid + " removed");
        }

        public static void AddFirewallPortRuleToEntry(Guid guid, int port)
        {
            lock (Sync)
            {
                entries[guid].Ports.Add(port);
            }
            Log.Info("Firewall entry " + guid + ": port " + port);
        }

        public static void AddFirewallProtocolRuleToEntry(Guid guid, int protocol)
        {
            lock (Sync)
            {
                entries[guid].Protocols.Add(protocol);
            }
            Log.Info("Firewall entry " + guid + ": protocol " + protocol);
        }
    }
}
