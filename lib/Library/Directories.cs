/*
 * Builds the product's folder paths. Install is the running program's base folder, and the others
 * sit under the machine-wide CommonApplicationData folder as productTag/name; every path passes
 * through WithSeparator.
 */
using System;
using System.IO;

namespace Ixledor.Library
{
    /// <summary>
    /// The product's folders; each ends with a separator, so callers append file names directly.
    /// </summary>
    public static class Directories
    {
        public static string Install(string productTag)
        {
            return WithSeparator(AppDomain.CurrentDomain.BaseDirectory);
        }

        public static string Cache(string productTag)
        {
            return Common(productTag, "cache");
        }

        public static string Control(string productTag)
        {
            return Common(productTag, "control");
        }

        public static string Logs(string productTag)
        {
            return Common(productTag, "logs");
        }

        public static string Settings(string productTag)
        {
            return Common(productTag, "settings");
        }

        /// <summary>
        /// For example, Cache("Ixledor") combines CommonApplicationData, "Ixledor" and "cache",
        /// then adds the trailing separator.
        /// </summary>
        private static string Common(string productTag, string folder)
        {
            return WithSeparator(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), productTag, folder));
        }

        /// <summary>
        /// Appends the separator only when it is missing, so "/opt/x" becomes "/opt/x/" and
        /// "/opt/x/" stays as it is.
        /// </summary>
        private static string WithSeparator(string path)
        {
            return path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? path : path + Path.DirectorySeparatorChar;
        }
    }
}
