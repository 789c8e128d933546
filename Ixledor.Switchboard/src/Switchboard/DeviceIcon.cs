/*
 * Supplies the host with icons for Switchboard virtual adapters. On each call, DeviceIcons scans
 * every network interface. For each one whose lowercased description starts with "ixledor
 * switchboard virtual adapter", it pairs the interface Id with a new Bitmap loaded from the
 * embedded png resource. The remaining members are fixed plugin metadata and empty lifecycle
 * hooks, and the constructor records the latest instance for the static Instance property.
 */
using System;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using log4net;
using Ixledor.Warps;
using Ixledor.Plugin;
using Ixledor.Plugin.Settings;
using Ixledor.Plugin.UI;
using Ixledor.Switchboard.Properties;
using System.Drawing;

namespace Ixledor.Switchboard
{
    public class DeviceIcon : IDeviceIconPlugin
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(DeviceIcon));

        /// <summary>
        /// Fixed identity returned by GUID; because it is static, every instance shares it.
        /// </summary>
        internal static Guid myGuid = new Guid("24DC5A6C-54E5-4D22-8F9D-32E0EDE7512C");

        private static DeviceIcon _instance = null;
        public static DeviceIcon Instance { get { return _instance; } }

        private delegate void dummy();

        #region IDeviceIconPlugin Members

        private IClientPluginHost  myHost;
        
        private string myName         = "Switchboard";
        private string myDescription  = "Switchboard Devic Icon";
        private string myAuthor       = "Ixledor";
        private string myVersion      = "1.0.0";

        //----------Plugin management----------//
        public DeviceIcon()
        {
            // Instance returns whichever DeviceIcon was constructed last, or null before any has
            // been constructed.
            _instance = this;
        }

        /// Enroll plugin host with this plugin
        public IClientPluginHost Host 
        { 
            get {return myHost;} 
            set{ myHost = value;} 
        }

        public void Initialize()
        {
        }

        /// Removes all resources used by the controller
        public void Dispose()
        {
        }

        public void SettingChanged(PluginSetting setting)
        {
        }
        //----------Description of the plugin----------//
        public string Name
        {
            get {return myName;}
        }

        public string Description
        {
            get {return myDescription;}
        }

        public string Author
        {
            get {return myAuthor;}
        }

        public string Version
        {
            get {return myVersion;}
        }

        public Guid GUID
        {
            get {return myGuid;}
        }

        /// <summary>
        /// Returns an empty list when no interface matches. Each match gets its own Bitmap decoded
        /// from a fresh resource stream, so two matching adapters give two separate images.
        /// </summary>
        public List<Tuple<string,Image>> DeviceIcons ()
        {
            List<Tuple<string,Image>> icons = new List<Tuple<string,Image>>();
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface adapter in adapters)
            {
                // ToLower on the description makes the prefix test case-insensitive against the
                // lowercase literal.
                if (adapter.Description.ToLower().StartsWith ("ixledor switchboard virtual adapter"))
                {
                    log.Debug ("adding icon for switchboard");
                    Assembly executingAssembly = Assembly.GetAssembly (typeof(DeviceIcon));
                    Tuple<string,Image> icon = new Tuple<string, Image> (adapter.Id, new Bitmap (executingAssembly.GetManifestResourceStream ("Ixledor.Switchboard.switchboard_device.png")));
                    icons.Add (icon);
                }
            }

            return icons;
        }

        #endregion
    }
}
