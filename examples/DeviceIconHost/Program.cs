using System;
using System.Collections.Generic;
using System.Drawing;
using Ixledor.Plugin;
using Ixledor.Plugin.UI;
using Ixledor.Switchboard;

namespace DeviceIconHost
{
    /// <summary>
    /// Does the UI host's part for the Switchboard DeviceIcon plug-in and prints the icons it supplies.
    /// </summary>
    public class Program
    {
        private class Host : IClientPluginHost
        {
        }

        public static void Main()
        {
            IDeviceIconPlugin plugin = new DeviceIcon();
            plugin.Host = new Host();
            plugin.Initialize();
            List<Tuple<string, Image>> icons = plugin.DeviceIcons();
            foreach (Tuple<string, Image> icon in icons)
            {
                Console.WriteLine(icon.Item1 + ": " + icon.Item2.Width + "x" + icon.Item2.Height);
            }
            Console.WriteLine(icons.Count + " Switchboard virtual adapter(s) found");
            plugin.Dispose();
        }
    }
}
