/*
 * Wraps Microsoft.Win32 registry access. Every method opens the hive in the default view, then
 * opens or creates the subkey, and disposes both handles when done, so no key stays open between
 * calls. Writes go through Write, which creates the key path as needed.
 */
using Microsoft.Win32;

namespace Ixledor.Library
{
    /// <summary>
    /// Reads and writes single values under a hive; keys are created when written to.
    /// </summary>
    public static class Registry
    {
        public static string ReadString(RegistryHive hive, string key, string valueName)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (RegistryKey subKey = baseKey.OpenSubKey(key))
            {
                // Null when the key is missing, the value is absent, or the stored value is not a
                // string, such as a DWORD.
                return subKey == null ? null : subKey.GetValue(valueName) as string;
            }
        }

        public static void WriteString(RegistryHive hive, string key, string valueName, string value)
        {
            Write(hive, key, valueName, value, RegistryValueKind.String);
        }

        public static void WriteDword(RegistryHive hive, string key, string valueName, int value)
        {
            Write(hive, key, valueName, value, RegistryValueKind.DWord);
        }

        public static bool ValueExists(RegistryHive hive, string key, string valueName)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (RegistryKey subKey = baseKey.OpenSubKey(key))
            {
                // A value of any kind counts, and a missing key gives false rather than an
                // exception.
                return subKey != null && subKey.GetValue(valueName) != null;
            }
        }

        public static void DeleteValue(RegistryHive hive, string key, string valueName)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (RegistryKey subKey = baseKey.OpenSubKey(key, true))
            {
                // A missing key is skipped, and the false argument below means a missing value
                // raises no error either; the key was opened writable so the value can be deleted.
                if (subKey != null)
                {
                    subKey.DeleteValue(valueName, false);
                }
            }
        }

        private static void Write(RegistryHive hive, string key, string valueName, object value, RegistryValueKind kind)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (RegistryKey subKey = baseKey.CreateSubKey(key))
            {
                subKey.SetValue(valueName, value, kind);
            }
        }
    }
}
