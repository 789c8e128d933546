/*
 * Looks up network adapters through NetworkInterface. Find matches an adapter by id with
 * CompareGuidStrings, so GUIDs match in any formatting. Ipv4Addresses lists an adapter's IPv4
 * unicast addresses as text, and both the address lookup and the route lookup use that list. A
 * lookup that finds no adapter ends in null, an empty array, false or -1.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using log4net;

namespace Ixledor.Library.Network.Adapter
{
    /// <summary>
    /// Adapter facts by adapter id (NetworkInterface.Id: a GUID on Windows, the name elsewhere).
    /// </summary>
    public static class Information
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Information));

        /// <summary>
        /// The adapter holding the source address the OS picks for ipAddress; connecting a UDP
        /// socket picks it without sending anything.
        /// </summary>
        public static string GetBestInterfaceGuidForRoute(string ipAddress)
        {
            try
            {
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    // IPAddress.Parse throws on text that is not an address, and an IPv6 address
                    // does not fit this IPv4 socket; either way the catch logs at debug level and
                    // null is returned.
                    socket.Connect(IPAddress.Parse(ipAddress), 9);
                    string local = ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
                    foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        // The OS-chosen local address is matched as text against each adapter's
                        // IPv4 list; the first adapter holding it wins, and no match also gives
                        // null.
                        if (Array.IndexOf(Ipv4Addresses(n), local) >= 0)
                        {
                            return n.Id;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug("No route to " + ipAddress, ex);
            }
            return null;
        }

        public static string[] GetIpForGuid(string guid)
        {
            NetworkInterface n = Find(guid);
            return n == null ? new string[0] : Ipv4Addresses(n);
        }

        public static bool IsInterfaceOnDhcpNetwork(string guid)
        {
            try
            {
                NetworkInterface n = Find(guid);
                // An unknown id gives false, and so does any exception from reading the adapter's
                // IPv4 properties, which is caught below.
                return n != null && n.GetIPProperties().GetIPv4Properties().IsDhcpEnabled;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static int getIndexForGuid(string guid)
        {
            try
            {
                NetworkInterface n = Find(guid);
                // -1 covers both an unknown id and any exception from reading the IPv4 index.
                return n == null ? -1 : n.GetIPProperties().GetIPv4Properties().Index;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        private static NetworkInterface Find(string guid)
        {
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (Comparators.CompareGuidStrings(n.Id, guid))
                {
                    return n;
                }
            }
            return null;
        }

        /// <summary>
        /// Keeps only InterNetwork entries, in the order the adapter reports them; an adapter with
        /// no IPv4 address yields an empty array.
        /// </summary>
        private static string[] Ipv4Addresses(NetworkInterface n)
        {
            List<string> ips = new List<string>();
            foreach (UnicastIPAddressInformation address in n.GetIPProperties().UnicastAddresses)
            {
                if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                {
                    ips.Add(address.Address.ToString());
                }
            }
            return ips.ToArray();
        }
    }
}
