/*
 * A plain data record with public fields and no behaviour. IDialerPlugin and IShareablePlugin
 * return it from GetAdapters and receive it in their startup, shutdown and client hooks.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Ixledor.Plugin.Settings;

namespace Ixledor.Plugin
{
    /// <summary>
    /// The adapter record a plug-in hands to the daemon. Speed -1 means unknown.
    /// </summary>
    public class PluggableAdapter
    {
        public string Name;
        public string GUID;
        public string Ip;
        public string Mac;
        public NetworkInterfaceType Medium;
        public int Speed = -1;
        public bool hasInternet;
        public bool isRestricted;
        public bool WarnNoInternet;
        public IDialerPlugin dialerInterface;
        public IShareablePlugin shareableInterface;
        public List<string> overriddenGuids;
        /// <summary>
        /// settings starts as an empty list while overriddenGuids starts null, so only
        /// overriddenGuids needs a null check before use.
        /// </summary>
        public List<PluginSetting> settings = new List<PluginSetting>();
    }
}
