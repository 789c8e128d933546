using System;

namespace Ixledor.Library
{
    public static class Comparators
    {
        /// <summary>
        /// True when both are the same GUID in any format (braces, case, dashes); strings that
        /// are not GUIDs match only when they are equal.
        /// </summary>
        public static bool CompareGuidStrings(string a, string b)
        {
            Guid x, y;
            if (Guid.TryParse(a, out x) && Guid.TryParse(b, out y))
            {
                return x == y;
            }
            return a != null && a == b;
        }

        public static bool areStringsEqual(string a, string b)
        {
            return string.Equals(a, b);
        }
    }
}
