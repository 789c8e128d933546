/*
 * Declares the host side of the plug-in system. IPluginHost keeps the plug-in collections by kind
 * and loads and unloads them, and IPluginHostLarge offers IPC remoting. IServerPluginHost is the
 * service offered to plug-ins, and PluginLoader hands it to each IServerPlugin through its Host
 * property.
 */
using System;
using System.Runtime.Remoting.Channels.Ipc;
using Ixledor.Branding;
using Ixledor.Plugin.Settings;

namespace Ixledor.Plugin
{
    /// <summary>
    /// The plug-in collections of a host.
    /// </summary>
    public interface IPluginHost
    {
        /// <summary>
        /// Getters and setters come in pairs for each plug-in kind: dialer, start-stop, shareable
        /// and comms.
        /// </summary>
        AvailablePlugins GetDialerPlugins();
        void SetDialerPlugins(AvailablePlugins plugins);
        AvailablePlugins GetStartStopPlugins();
        void SetStartStopPlugins(AvailablePlugins plugins);
        AvailablePlugins GetShareablePlugins();
        void SetShareablePlugins(AvailablePlugins plugins);
        AvailablePlugins GetCommsPlugins();
        void SetCommsPlugins(AvailablePlugins plugins);
        void LoadPlugins();
        void UnloadPlugins();
        void DisposePlugins(AvailablePlugins plugins);
    }

    /// <summary>
    /// The inter-process services of a host.
    /// </summary>
    public interface IPluginHostLarge
    {
        /// <summary>
        /// Returns a System.Runtime.Remoting IpcServerChannel serving type at objectUri.
        /// </summary>
        IpcServerChannel RegisterServer(Type type, string objectUri);
        object GetServerReference(Type type, string objectUri);
    }

    /// <summary>
    /// What the service daemon offers its plug-ins: settings, logging, firewall entries, folders
    /// and branding.
    /// </summary>
    public interface IServerPluginHost
    {
        /// <summary>
        /// Settings calls identify the plug-in either by its instance or by pluginId as a string,
        /// and FindPluginSetting also takes the setting by name.
        /// </summary>
        void InitializeSetting(IPlugin plugin, PluginSetting setting);
        void UpdatePluginSetting(string pluginId, PluginSetting setting);
        void AddOrUpdateSetting(IPlugin plugin, PluginSetting setting);
        PluginSetting FindPluginSetting(string pluginId, string settingName);
        PluginSetting GetSetting(IPlugin plugin, PluginSetting setting);
        /// <summary>
        /// Each log level has an overload with an exception and one without.
        /// </summary>
        void LogError(IPlugin plugin, string message);
        void LogError(IPlugin plugin, string message, Exception ex);
        void LogDebug(IPlugin plugin, string message);
        void LogDebug(IPlugin plugin, string message, Exception ex);
        void LogInfo(IPlugin plugin, string message);
        void LogInfo(IPlugin plugin, string message, Exception ex);
        void AddFirewallEntry(FirewallEntry entry);
        void RemoveFirewallEntry(FirewallEntry entry);
        void OverrideInternetAdapterGuid(string guid);
        string GetFolderCache();
        Theme GetTheme();
    }
}
