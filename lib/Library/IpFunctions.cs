using System.Globalization;
using System.Net;

namespace Ixledor.Library
{
    /// <summary>
    /// Dotted IPv4 text and its uint form, with the first octet in the low byte (network byte
    /// order read as a little-endian uint).
    /// </summary>
    public static class IpFunctions
    {
        /// <summary>
        /// Returns 0 for null, empty or anything that is not four dotted octets.
        /// </summary>
        public static uint IpStringToUlong(string ip)
        {
            string[] parts = (ip ?? string.Empty).Split('.');
            if (parts.Length != 4)
            {
                return 0;
            }
            uint result = 0;
            for (int i = 3; i >= 0; i--)
            {
                byte octet;
                if (!byte.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out octet))
                {
                    return 0;
                }
                result = (result << 8) | octet;
            }
            return result;
        }

        public static string UlongToIpString(uint ip)
        {
            return new IPAddress(ip).ToString();
        }
    }
}
