using System;
using Ixledor.Plugin.Settings;

namespace Ixledor.Plugin
{
    /// <summary>
    /// Members every plug-in has; the host keys its settings by GUID and logs by Name.
    /// </summary>
    public interface IPlugin
    {
        Guid GUID { get; }
        string Name { get; }
        string Description { get; }
        string Author { get; }
        string Version { get; }
        void Initialize();
        void Dispose();
        void SettingChanged(PluginSetting setting);
    }

    /// <summary>
    /// A plug-in the service daemon loads; the loader hands it the daemon's host.
    /// </summary>
    public interface IServerPlugin : IPlugin
    {
        IServerPluginHost Host { get; set; }
    }

    /// <summary>
    /// A plug-in the daemon starts with the service, stops with it and checks on every loop pass.
    /// </summary>
    public interface IStartStopPlugin : IPlugin
    {
        void Start();
        void Stop();
        void StatusCheck();
    }

    /// <summary>
    /// "Upstream" plug-in: it brings its own adapters that give the hotspot its internet.
    /// </summary>
    public interface IDialerPlugin : IPlugin
    {
        PluggableAdapter[] GetAdapters();
        string GetLastError();
        bool PreStartup(PluggableAdapter adapter);
        bool PostStartup(PluggableAdapter adapter);
        bool PreShutdown(PluggableAdapter adapter);
        bool PostShutdown(PluggableAdapter adapter);
        void OnClientConnect(PluggableAdapter adapter, int usedCount);
        void OnIdle(PluggableAdapter adapter, bool idle);
        bool IsOkToPause(PluggableAdapter adapter);
    }

    /// <summary>
    /// "Downstream" plug-in: its adapters are shared to the hotspot's clients.
    /// </summary>
    public interface IShareablePlugin : IPlugin
    {
        PluggableAdapter[] GetAdapters();
        string GetLastError();
        void OnHasInternet(bool hasInternet);
        bool PreStartup(PluggableAdapter adapter);
        bool PostStartup(PluggableAdapter adapter);
        bool PreShutdown(PluggableAdapter adapter);
        bool PostShutdown(PluggableAdapter adapter);
        void OnClientConnect(PluggableAdapter adapter, int usedCount);
        void OnIdle(PluggableAdapter adapter, bool idle);
        bool IsOkToPause(PluggableAdapter adapter);
        bool ShouldStop();
    }

    /// <summary>
    /// UI-side host of the client plug-ins.
    /// </summary>
    public interface IClientPluginHost
    {
    }
}
