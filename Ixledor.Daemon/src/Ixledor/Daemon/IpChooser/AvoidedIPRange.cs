/*
 * Pairs an IP address and a mask, both held as uints, with the local time the instance was made.
 */
using Ixledor.Library;
using System;

namespace Ixledor.Daemon.IpChooser
{
    public class AvoidedIPRange
    {
        public uint ip;
        public uint mask;
        public DateTime lastSeen;

        /// <summary>
        /// Every constructor chains here, so lastSeen is always set to local DateTime.Now, the
        /// string and parameterless forms included.
        /// </summary>
        public AvoidedIPRange(uint ip, uint mask)
        {
            this.ip = ip;
            this.mask = mask;
            this.lastSeen = DateTime.Now;
        }

        /// <summary>
        /// String form goes through IpStringToUlong, which already returns uint, and is passed to
        /// the uint constructor.
        /// </summary>
        public AvoidedIPRange(String ip, String mask)
            : this(IpFunctions.IpStringToUlong(ip), IpFunctions.IpStringToUlong(mask))
        {
        }

        public AvoidedIPRange()
            : this(0, 0)
        {
        }

        /// <summary>
        /// Equality compares ip and mask only, so lastSeen is ignored. A null or an object of
        /// another type returns false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is AvoidedIPRange))
                return false;

            AvoidedIPRange other = obj as AvoidedIPRange;
            return ((other.ip == this.ip) && (other.mask == this.mask));
        }

        public override int GetHashCode()
        {
            return (int)(this.ip & this.mask);
        }

    }
}
