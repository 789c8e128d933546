using System;
using System.IO;
using Ixledor.Library;

namespace Ixledor.SettingsRepository
{
    /// <summary>
    /// Tuning values from repository.ini in the Settings folder: [section] headers and key=value
    /// lines, names case-insensitive. The file is read on every call, so edits take effect at once.
    /// </summary>
    public class Controller
    {
        public static readonly Controller Instance = new Controller();

        private Controller()
        {
        }

        /// <summary>
        /// Null when the file, the section or the key is missing.
        /// </summary>
        public string Get(string section, string key)
        {
            string file = Directories.Settings(BuildVersion.ProductTag) + "repository.ini";
            if (!File.Exists(file))
            {
                return null;
            }
            string current = null;
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                }
                else if (equals > 0 && string.Equals(current, section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(equals + 1).Trim();
                }
            }
            return null;
        }
    }
}
