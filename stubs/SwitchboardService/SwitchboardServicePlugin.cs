// Stands in for the Switchboard sign-in service: the comms plug-in that serves section "RPC2", see README.
using System;
using System.Collections.Generic;
using Ixledor.Plugin;
using Ixledor.Plugin.Comms;
using Ixledor.Plugin.Settings;

namespace Ixledor.SwitchboardService
{
    public class SwitchboardServicePlugin : ICommsPlugin, IServerPlugin
    {
        private readonly SwitchboardCallsHandler handler = new SwitchboardCallsHandler();

        public Guid GUID { get { return new Guid("0b6f3c2e-5a43-4f0e-9d3b-7c1f2a8e4d51"); } }

        public string Name { get { return "Switchboard Service"; } }

        public string Description { get { return "Stand-in for the Switchboard sign-in service"; } }

        public string Author { get { return "Ixledor"; } }

        public string Version { get { return "1.0.0"; } }

        public IServerPluginHost Host { get; set; }

        public void Initialize()
        {
        }

        public void Dispose()
        {
        }

        public void SettingChanged(PluginSetting setting)
        {
        }

        public List<KeyValuePair<string, ICommsHandler>> GetCommsSections()
        {
            return new List<KeyValuePair<string, ICommsHandler>> { new KeyValuePair<string, ICommsHandler>("RPC2", handler) };
        }
    }
}
