// Stand-in for inSSIDer's MAC address type (Inssider.MacAddress), see README.
using System;

namespace Inssider
{
    public class MacAddress
    {
        private readonly byte[] bytes;

        public MacAddress(byte[] sixBytes)
        {
            bytes = (byte[])sixBytes.Clone();
        }

        public override string ToString()
        {
            return BitConverter.ToString(bytes).Replace('-', ':');
        }
    }
}
