/*
 * Groups the state used for IP selection: the last used address, a static range string, and two
 * lists of ranges.
 */
using System.Collections.Generic;

namespace Ixledor.Daemon.IpChooser
{
    public class IpInformation
    {
        public string lastUsedIp;
        public string staticRange;
        public List<AvoidedIPRange> avoidedIps;
        public List<AvoidedIPRange> blackListedIps;

        public IpInformation()
        {
            this.lastUsedIp = string.Empty;
            this.staticRange = string.Empty;
            this.avoidedIps = new List<AvoidedIPRange>();
            this.blackListedIps = new List<AvoidedIPRange>();
            // Each new instance starts with these two blacklisted ranges already present.
            // AvoidedIPRange.Equals matches entries by ip and mask.
            this.blackListedIps.Add(new AvoidedIPRange("108.51.76.0", "255.255.240.0"));
            this.blackListedIps.Add(new AvoidedIPRange("108.51.0.0", "255.255.240.0"));
        }
    }
}
