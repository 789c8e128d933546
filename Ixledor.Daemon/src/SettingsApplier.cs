using System;
using Ixledor.Daemon;
using Ixledor.Library;
using Ixledor.Plugin;
using log4net;

/// <summary>
/// The shareable-plug-in counterpart of PluginDispatcher: runs the start and stop steps and the
/// notifications on the shareable plug-in of the hotspot's adapter. No plug-in means success.
/// </summary>
internal static class SettingsApplier
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(SettingsApplier));

    public static bool BeforeStart()
    {
        return RunStep("PreStartup", 3472924673u, (plugin, adapter) => plugin.PreStartup(adapter));
    }

    public static bool AfterStart()
    {
        return RunStep("PostStartup", 3472924674u, (plugin, adapter) => plugin.PostStartup(adapter));
    }

    public static bool BeforeStop()
    {
        return RunStep("PreShutdown", 3472924675u, (plugin, adapter) => plugin.PreShutdown(adapter));
    }

    public static bool AfterStop()
    {
        return RunStep("PostShutdown", 3472924676u, (plugin, adapter) => plugin.PostShutdown(adapter));
    }

    /// <summary>
    /// The connected client count changed.
    /// </summary>
    public static void NotifyClientConnect(int connectedClientCount)
    {
        Ask("OnClientConnect", true, (plugin, adapter) => { plugin.OnClientConnect(adapter, connectedClientCount); return true; });
    }

    /// <summary>
    /// The hotspot's internet came or went.
    /// </summary>
    public static void NotifyHasInternet(bool hasInternet)
    {
        Ask("OnHasInternet", true, (plugin, adapter) => { plugin.OnHasInternet(hasInternet); return true; });
    }

    /// <summary>
    /// May the hotspot be paused? An exception counts as yes, as in PluginDispatcher.
    /// </summary>
    public static bool CheckOkToPause()
    {
        return Ask("IsOkToPause", true, (plugin, adapter) => plugin.IsOkToPause(adapter));
    }

    /// <summary>
    /// Does the plug-in want sharing stopped?
    /// </summary>
    public static bool ShouldStop()
    {
        return Ask("ShouldStop", false, (plugin, adapter) => plugin.ShouldStop());
    }

    private static bool RunStep(string step, uint errorCode, Func<IShareablePlugin, PluggableAdapter, bool> call)
    {
        InterfaceData iface = GetCurrentInterface();
        if (iface == null || iface.shareablePlugin == null) return true;

        IShareablePlugin plugin = iface.shareablePlugin;
        try
        {
            Log.Debug("calling " + step + " on plugin " + plugin.Name);
            bool res = call(plugin, PluginDispatcher.copyData(iface));
            if (!res)
            {
                string err = plugin.GetLastError();
                LastError.SetErrorCode(errorCode);
                LastError.SetErrorText("plugin " + plugin.Name + " failed during " + step + (err == null ? string.Empty : " - " + err));
            }
            return res;
        }
        catch (Exception ex)
        {
            Log.Error("plugin " + plugin.Name + " failed during " + step, ex);
            LastError.SetErrorCode(errorCode);
            LastError.SetErrorText("plugin " + plugin.Name + " threw an exception during " + step + ": " + ex.Message);
            return false;
        }
    }

    private static bool Ask(string call, bool noAnswer, Func<IShareablePlugin, PluggableAdapter, bool> ask)
    {
        InterfaceData iface = GetCurrentInterface();
        if (iface == null || iface.shareablePlugin == null) return noAnswer;

        try
        {
            Log.Debug("calling " + call + " on plugin " + iface.shareablePlugin.Name);
            return ask(iface.shareablePlugin, PluginDispatcher.copyData(iface));
        }
        catch (Exception ex)
        {
            Log.Error("plugin " + iface.shareablePlugin.Name + "." + call + " threw an exception", ex);
            return noAnswer;
        }
    }

    /// <summary>
    /// The adapter the hotspot runs on, if it is in the service's interface list.
    /// </summary>
    private static InterfaceData GetCurrentInterface()
    {
        try
        {
            IxledorState state = IxledorNOWService.GetIxledorState();
            foreach (InterfaceData i in state.interfaceList)
            {
                if (Comparators.CompareGuidStrings(i.Guid, state.data.currentAPGuid))
                {
                    return i;
                }
            }
        }
        catch (Exception) { /* just return null */ }
        return null;
    }
}
