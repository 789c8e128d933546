using System;
using System.IO;

namespace Ixledor.Library
{
    public static class SystemFunctions
    {
        /// <summary>
        /// The machine's DMI product UUID, else its machine id, as a GUID; "invalid" when neither
        /// can be read.
        /// </summary>
        public static string FetchSystemUUID()
        {
            foreach (string file in new string[] { "/sys/class/dmi/id/product_uuid", "/etc/machine-id" })
            {
                try
                {
                    Guid uuid;
                    if (File.Exists(file) && Guid.TryParse(File.ReadAllText(file).Trim(), out uuid))
                    {
                        return uuid.ToString();
                    }
                }
                catch (Exception)
                {
                }
            }
            return "invalid";
        }
    }
}
