using System;
using System.Collections.Generic;
using System.IO;
using log4net;

namespace Vendors
{
    /// <summary>
    /// MAC vendor (OUI) lookup over Debian's ieee-data list.
    /// </summary>
    public class Vendors
    {
        public const string OuiPath = "/usr/share/ieee-data/oui.txt";

        private static readonly ILog log = LogManager.GetLogger(typeof(Vendors));
        private static readonly Vendors singleton = new Vendors();

        private Dictionary<string, string> vendors = new Dictionary<string, string>();

        public static Vendors getSingleton()
        {
            return singleton;
        }

        /// <summary>
        /// Reads the "XX-XX-XX   (hex)		Vendor" lines of the OUI list.
        /// </summary>
        public void LoadFromOui()
        {
            Dictionary<string, string> loaded = new Dictionary<string, string>();
            try
            {
                foreach (string line in File.ReadLines(OuiPath))
                {
                    int hex = line.IndexOf("(hex)", StringComparison.Ordinal);
                    if (hex > 8)
                    {
                        loaded[line.Substring(0, 8).Replace('-', ':').ToLowerInvariant()] = line.Substring(hex + 5).Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("could not read the OUI list " + OuiPath, ex);
            }
            vendors = loaded;
        }

        /// <summary>
        /// The vendor of a MAC address in any case, colon- or dash-separated; empty when unknown.
        /// </summary>
        public string GetVendorName(string mac)
        {
            string vendor;
            if (mac != null && mac.Length >= 8 && vendors.TryGetValue(mac.Substring(0, 8).Replace('-', ':').ToLowerInvariant(), out vendor))
            {
                return vendor;
            }
            return string.Empty;
        }

        /// <summary>
        /// The icon a client list shows: the first word of the vendor name, or "unknown".
        /// </summary>
        public string GetIconName(string mac, string vci)
        {
            string vendor = GetVendorName(mac);
            return vendor.Length == 0 ? "unknown" : vendor.Split(' ', ',')[0].ToLowerInvariant();
        }
    }
}
