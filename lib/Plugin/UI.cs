using System;
using System.Collections.Generic;
using System.Drawing;

namespace Ixledor.Plugin.UI
{
    /// <summary>
    /// A UI plug-in that supplies one icon per adapter it knows.
    /// </summary>
    public interface IDeviceIconPlugin : Ixledor.Plugin.IPlugin
    {
        IClientPluginHost Host { get; set; }
        List<Tuple<string, Image>> DeviceIcons();
    }
}
