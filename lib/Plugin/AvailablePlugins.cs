using System;
using System.Collections.Generic;

namespace Ixledor.Plugin
{
    /// <summary>
    /// One loaded plug-in and the file it came from.
    /// </summary>
    public class AvailablePlugin
    {
        public IPlugin Instance;
        public string AssemblyPath;
    }

    public class AvailablePlugins : List<AvailablePlugin>
    {
        /// <summary>
        /// The plug-in whose GUID matches, in any GUID formatting; null if none.
        /// </summary>
        public AvailablePlugin Find(string pluginGuid)
        {
            Guid wanted;
            if (!Guid.TryParse(pluginGuid, out wanted))
            {
                return null;
            }
            return base.Find(plugin => plugin.Instance != null && plugin.Instance.GUID == wanted);
        }
    }
}
