/*
 * Acts as the single host object that the service's plugins call back into. The static constructor
 * builds the one instance and loads every IServerPlugin it finds, sorting each into dialer,
 * start-stop, shareable and comms lists; a plugin implementing several interfaces lands in several
 * lists. Plugin settings live in a dictionary keyed by the plugin GUID string, read from the
 * settings folder at construction and written back after every store. The host also forwards log
 * calls with the plugin name as prefix, manages NAT firewall entries, sets up IPC remoting
 * channels for plugin servers, and relays client-count and internet-state events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Principal;
using Ixledor.Branding;
using Ixledor.Library;
using Ixledor.Plugin;
using Ixledor.Plugin.Comms;
using Ixledor.Plugin.Settings;
using log4net;

/// <summary>
/// Loads the service plugins, keeps their settings and provides logging, firewall and IPC services to them
/// </summary>
sealed class PluginHost : IPluginHost, IPluginHostLarge, IServerPluginHost
{
    protected static readonly ILog Log = LogManager.GetLogger(typeof(PluginHost));

    /// <summary>
    /// Created once by the static constructor. The constructor also registers GetInstance with
    /// ServiceRegistry so other code can reach this object.
    /// </summary>
    private static PluginHost instance;

    private Dictionary<string, PluginSettingCollection> pluginSettings;

    private AvailablePlugins dialerPlugins = new AvailablePlugins();
    private AvailablePlugins startStopPlugins = new AvailablePlugins();
    private AvailablePlugins shareablePlugins = new AvailablePlugins();
    private AvailablePlugins commsPlugins = new AvailablePlugins();
    /// <summary>
    /// Holds every loaded plugin; each category list above holds a subset of these.
    /// </summary>
    private AvailablePlugins allPlugins = new AvailablePlugins();

    /// <summary>
    /// The instance is assigned before LoadPlugins runs, so settings are already loaded and
    /// GetInstance returns this object while plugins are being constructed with the host passed in.
    /// </summary>
    static PluginHost()
    {
        instance = new PluginHost();
        instance.LoadPlugins();
    }

    private PluginHost()
    {
        LoadSettings();
        ServiceRegistry.Register(new ServiceRegistry.InstanceProvider(GetInstance));
        Ixledor.Daemon.IxledorNOWService.ConnectedClientCountChange += OnConnectedClientCountChange;
        Ixledor.Daemon.IxledorNOWService.HasInternetChange += OnHasInternetChange;
    }

    public static PluginHost GetInstance()
    {
        return instance;
    }

    public AvailablePlugins GetDialerPlugins()
    {
        return dialerPlugins;
    }

    public void SetDialerPlugins(AvailablePlugins plugins)
    {
        dialerPlugins = plugins;
    }

    public AvailablePlugins GetStartStopPlugins()
    {
        return startStopPlugins;
    }

    public void SetStartStopPlugins(AvailablePlugins plugins)
    {
        startStopPlugins = plugins;
    }

    public AvailablePlugins GetShareablePlugins()
    {
        return shareablePlugins;
    }

    public void SetShareablePlugins(AvailablePlugins plugins)
    {
        shareablePlugins = plugins;
    }

    public AvailablePlugins GetCommsPlugins()
    {
        return commsPlugins;
    }

    public void SetCommsPlugins(AvailablePlugins plugins)
    {
        commsPlugins = plugins;
    }

    public void LoadPlugins()
    {
        allPlugins = PluginLoader.LoadPluginsOfType(this, StringLookup.tg(-1355916423), typeof(IServerPlugin));
        // When nothing loads, the method returns before the category lists are rebuilt, so they
        // keep their earlier contents: empty on first load, or null after UnloadPlugins.
        if (allPlugins == null || allPlugins.Count == 0)
        {
            Log.Debug(StringLookup.tg(-1355933867));
            return;
        }

        dialerPlugins = new AvailablePlugins();
        startStopPlugins = new AvailablePlugins();
        shareablePlugins = new AvailablePlugins();
        commsPlugins = new AvailablePlugins();

        // Each test is a separate if, not else-if. For example, a plugin that is both
        // IDialerPlugin and ICommsPlugin is added to both lists.
        foreach (AvailablePlugin plugin in allPlugins)
        {
            if (plugin.Instance is IDialerPlugin)
            {
                Log.Debug(StringLookup.tg(-1355933837) + plugin.Instance.Name + StringLookup.tg(-1355934057) + plugin.AssemblyPath);
                dialerPlugins.Add(plugin);
            }
            if (plugin.Instance is IStartStopPlugin)
            {
                Log.Debug(StringLookup.tg(-1355934054) + plugin.Instance.Name + StringLookup.tg(-1355934057) + plugin.AssemblyPath);
                startStopPlugins.Add(plugin);
            }
            if (plugin.Instance is IShareablePlugin)
            {
                Log.Debug(StringLookup.tg(-1355934022) + plugin.Instance.Name + StringLookup.tg(-1355934057) + plugin.AssemblyPath);
                shareablePlugins.Add(plugin);
            }
            if (plugin.Instance is ICommsPlugin)
            {
                Log.Debug(StringLookup.tg(-1355933989) + plugin.Instance.Name + StringLookup.tg(-1355934057) + plugin.AssemblyPath);
                commsPlugins.Add(plugin);
            }
        }
    }

    /// <summary>
    /// Disposes the plugins and nulls every list. Until LoadPlugins runs again, UpdatePluginSetting
    /// and FindPluginSetting, which call allPlugins.Find, will throw, and so will a second
    /// UnloadPlugins.
    /// </summary>
    public void UnloadPlugins()
    {
        DisposePlugins(allPlugins);
        allPlugins = null;
        dialerPlugins = null;
        startStopPlugins = null;
        shareablePlugins = null;
        commsPlugins = null;
    }

    public void DisposePlugins(AvailablePlugins plugins)
    {
        foreach (AvailablePlugin plugin in plugins)
        {
            if (plugin.Instance is IPlugin)
            {
                ((IPlugin)plugin.Instance).Dispose();
            }
            plugin.Instance = null;
        }
        plugins.Clear();
    }

    private void LoadSettings()
    {
        pluginSettings = Loaders.LoadSettings(Directories.Settings(Ixledor.BuildVersion.ProductTag) + StringLookup.tg(-1355933968));
    }

    private void SaveSettings()
    {
        Loaders.SaveSettings(Directories.Settings(Ixledor.BuildVersion.ProductTag) + StringLookup.tg(-1355933968), pluginSettings);
    }

    public void InitializeSetting(IPlugin plugin, PluginSetting setting)
    {
        StoreSetting(plugin, setting, false);
    }

    /// <summary>
    /// Creates the plugin's collection on first use, then writes the setting if the name is new or
    /// overwrite is true. The file is saved on every call, even when nothing changed. Example:
    /// InitializeSetting with a name already loaded from disk keeps the saved value, while
    /// AddOrUpdateSetting replaces it.
    /// </summary>
    private void StoreSetting(IPlugin plugin, PluginSetting setting, bool overwrite)
    {
        if (!pluginSettings.ContainsKey(plugin.GUID.ToString()))
        {
            pluginSettings[plugin.GUID.ToString()] = new PluginSettingCollection(plugin);
        }

        PluginSettingCollection collection = pluginSettings[plugin.GUID.ToString()];
        if (!collection.settings.ContainsKey(setting.Name) || overwrite)
        {
            Log.Debug(StringLookup.tg(-1355934186) + setting.Name + StringLookup.tg(-1355934203) + plugin.Name);
            collection.settings[setting.Name] = setting;
        }
        SaveSettings();
    }

    /// <summary>
    /// Does nothing if the id matches no loaded plugin or if its instance is not an IPlugin. The
    /// value is stored before SettingChanged is called, so a plugin that reads its settings from
    /// the host during that callback sees the new value.
    /// </summary>
    public void UpdatePluginSetting(string pluginId, PluginSetting setting)
    {
        AvailablePlugin plugin = allPlugins.Find(pluginId);
        if (plugin != null)
        {
            IPlugin pluginInstance = plugin.Instance as IPlugin;
            if (pluginInstance != null)
            {
                Log.Debug(StringLookup.tg(-1355934198) + setting.Name + StringLookup.tg(-1355934203) + plugin.Instance.Name);
                StoreSetting(pluginInstance, setting, true);
                pluginInstance.SettingChanged(setting);
            }
        }
    }

    public void AddOrUpdateSetting(IPlugin plugin, PluginSetting setting)
    {
        StoreSetting(plugin, setting, true);
    }

    /// <summary>
    /// Finds the loaded plugin first, then reads the settings dictionary by that instance's GUID.
    /// Returns null when the plugin, its collection or the named setting is missing.
    /// </summary>
    public PluginSetting FindPluginSetting(string pluginId, string settingName)
    {
        AvailablePlugin plugin = allPlugins.Find(pluginId);
        if (plugin != null)
        {
            if (pluginSettings.ContainsKey(plugin.Instance.GUID.ToString()))
            {
                PluginSettingCollection collection = pluginSettings[plugin.Instance.GUID.ToString()];
                if (collection.settings.ContainsKey(settingName))
                {
                    return collection.settings[settingName];
                }
            }
        }
        return null;
    }

    public PluginSetting GetSetting(IPlugin plugin, PluginSetting setting)
    {
        if (pluginSettings.ContainsKey(plugin.GUID.ToString()))
        {
            PluginSettingCollection collection = pluginSettings[plugin.GUID.ToString()];
            if (collection.settings.ContainsKey(setting.Name))
            {
                return collection.settings[setting.Name];
            }
        }
        // There is no direct entry under this plugin's GUID, so the lookup falls back to
        // FindPluginSetting, using the GUID string as the plugin id; the result is null if that
        // also misses.
        return FindPluginSetting(plugin.GUID.ToString(), setting.Name);
    }

    public void LogError(IPlugin plugin, string message)
    {
        // All six log methods prefix the message with the plugin name and a fixed separator
        // string. Entries from different plugins share this class's logger but can still be told
        // apart.
        Log.Error(plugin.Name + StringLookup.tg(-1355925500) + message);
    }

    public void LogError(IPlugin plugin, string message, Exception ex)
    {
        Log.Error(plugin.Name + StringLookup.tg(-1355925500) + message, ex);
    }

    public void LogDebug(IPlugin plugin, string message)
    {
        Log.Debug(plugin.Name + StringLookup.tg(-1355925500) + message);
    }

    public void LogDebug(IPlugin plugin, string message, Exception ex)
    {
        Log.Debug(plugin.Name + StringLookup.tg(-1355925500) + message, ex);
    }

    public void LogInfo(IPlugin plugin, string message)
    {
        Log.Info(plugin.Name + StringLookup.tg(-1355925500) + message);
    }

    public void LogInfo(IPlugin plugin, string message, Exception ex)
    {
        Log.Info(plugin.Name + StringLookup.tg(-1355925500) + message, ex);
    }

    public void AddFirewallEntry(FirewallEntry entry)
    {
        // Any entry under this GUID is removed first, so the calls below set up the action and
        // rules from this entry alone.
        Ixledor.NAT.FirewallControl.RemoveFirewallEntry(entry.GUID);
        Ixledor.NAT.FirewallControl.AddFirewallEntry(entry.GUID, (int)entry.action);

        foreach (FirewallRule rule in entry.rules)
        {
            // Matching is by exact type, so a subclass of FirewallPortRule or
            // FirewallProtocolRule, or any other rule type, is skipped and never added.
            if (rule.GetType() == typeof(FirewallPortRule))
            {
                FirewallPortRule portRule = rule as FirewallPortRule;
                if (portRule != null)
                {
                    Ixledor.NAT.FirewallControl.AddFirewallPortRuleToEntry(entry.GUID, portRule.port);
                }
            }
            else if (rule.GetType() == typeof(FirewallProtocolRule))
            {
                FirewallProtocolRule protocolRule = rule as FirewallProtocolRule;
                if (protocolRule != null)
                {
                    Ixledor.NAT.FirewallControl.AddFirewallProtocolRuleToEntry(entry.GUID, protocolRule.protocol);
                }
            }
        }
    }

    public void RemoveFirewallEntry(FirewallEntry entry)
    {
        Ixledor.NAT.FirewallControl.RemoveFirewallEntry(entry.GUID);
    }

    public void OverrideInternetAdapterGuid(string guid)
    {
        try
        {
            // Constructing a Guid only checks the format. A malformed or null string throws here
            // and is logged, so SetGatewayInterface is never called with it.
            new Guid(guid);
            Ixledor.NAT.NatControl.SetGatewayInterface(guid);
        }
        catch (Exception ex)
        {
            Log.Error("Could not override the internet adapter with " + guid, ex);
        }
    }

    public string GetFolderCache()
    {
        return Directories.Cache(Ixledor.BuildVersion.ProductTag);
    }

    public Theme GetTheme()
    {
        return ThemeProvider.GetCurrentTheme();
    }

    public IpcServerChannel RegisterServer(Type type, string objectUri)
    {
        IpcServerChannel channel = null;
        try
        {
            // The port name is a fixed prefix plus the type's full name. Each server type
            // therefore gets its own channel, and GetServerReference can rebuild the same name
            // from the type alone.
            string portName = StringLookup.tg(-1355934148) + type.FullName;
            // Translating the world SID yields the account name in the system's language instead
            // of a hard-coded English name.
            SecurityIdentifier everyoneSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            NTAccount everyone = (NTAccount)everyoneSid.Translate(typeof(NTAccount));
            Console.WriteLine(StringLookup.tg(-1355934125) + everyone.Value);

            IDictionary properties = new Hashtable();
            properties[StringLookup.tg(-1355934139)] = portName;
            properties[StringLookup.tg(-1355934090)] = everyone.Value;

            channel = new IpcServerChannel(properties, new BinaryServerFormatterSinkProvider());
            try
            {
                // A failure to register the channel is only logged. The service type is still
                // registered, and the method returns the channel either way.
                ChannelServices.RegisterChannel(channel, true);
            }
            catch (Exception ex)
            {
                Log.Error(StringLookup.tg(-1355934112), ex);
            }
            // Singleton mode means one server object answers calls from every client.
            RemotingConfiguration.RegisterWellKnownServiceType(type, objectUri, WellKnownObjectMode.Singleton);
        }
        catch (Exception ex)
        {
            Log.Error(StringLookup.tg(-1355934328), ex);
            channel = null;
        }
        return channel;
    }

    public object GetServerReference(Type type, string objectUri)
    {
        object reference = null;
        try
        {
            string portName = StringLookup.tg(-1355934148) + type.FullName;
            // The URL uses the same port name as RegisterServer plus the object URI, so both sides
            // must pass the same type and objectUri.
            string url = StringLookup.tg(-1355934244) + portName + StringLookup.tg(-1355930747) + objectUri;
            try
            {
                IpcClientChannel channel = new IpcClientChannel();
                try
                {
                    ChannelServices.RegisterChannel(channel, true);
                }
                catch (Exception ex)
                {
                    Log.Error(StringLookup.tg(-1355934257), ex);
                }
                RemotingConfiguration.RegisterWellKnownClientType(type, url);
            }
            catch (Exception ex)
            {
                Log.Error(StringLookup.tg(-1355934257), ex);
            }
            // Activator.GetObject builds a proxy without contacting the server, so a missing
            // server shows up only on the first call made through the returned object.
            reference = Activator.GetObject(type, url);
        }
        catch (Exception ex)
        {
            Log.Error(StringLookup.tg(-1355934442), ex);
            reference = null;
        }
        return reference;
    }

    private static void OnConnectedClientCountChange(int count)
    {
        Log.Debug(string.Concat(StringLookup.tg(-1355934385), count));
        PluginDispatcher.NotifyClientConnect(count);
        SettingsApplier.NotifyClientConnect(count);
    }

    private static void OnHasInternetChange(bool hasInternet)
    {
        Log.Debug(string.Concat(StringLookup.tg(-1355934563), hasInternet));
        SettingsApplier.NotifyHasInternet(hasInternet);
    }
}
