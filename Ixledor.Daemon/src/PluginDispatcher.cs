/*
 * Relays the service's hotspot start and stop steps, and its client and idle notifications, to the
 * dialer plug-in of the internet adapter. Each public method finds the interface whose Guid
 * matches internetGuid in the service state, takes its dialerPlugin, copies the interface into a
 * PluggableAdapter and calls the plug-in. Having no plug-in counts as success. In a start or stop
 * step, a false result or an exception sets LastError with that step's own code and returns false.
 * Exceptions from notifications are only logged.
 */
using System;
using log4net;
using Ixledor.Daemon;
using Ixledor.Plugin;

internal sealed class PluginDispatcher
{
    protected static readonly ILog Log = LogManager.GetLogger(typeof(PluginDispatcher));

    /// <summary>
    /// Pass data from internal structure to the external plugin interface structure
    /// </summary>
    /// <param name="source"></param>
    /// <returns></returns>
    internal static PluggableAdapter copyData(InterfaceData source)
    {
        // source may be null when no interface matches the internet GUID, and the field reads below
        // would then throw. Every caller reaches this inside a try block.
        PluggableAdapter result = new PluggableAdapter();
        result.Name = source.Name;
        result.GUID = source.Guid;
        result.Ip = source.Ip;
        result.Mac = source.Mac;
        // The cast keeps the numeric value, so Type is read as the NetworkInterfaceType member
        // with the same number.
        result.Medium = (System.Net.NetworkInformation.NetworkInterfaceType)source.Type;
        result.hasInternet = source.hasInternet;
        result.Speed = (int)source.Speed;

        // With no rii, isRestricted keeps its default value.
        if (source.ExtraData.rii != null)
        {
            result.isRestricted = source.ExtraData.rii.Restricted;
        }

        return result;
    }

    /// <summary>
    /// Call the plugin's prestartup method.
    /// </summary>
    public static bool RunPreStartup()
    {
        InterfaceData iface = GetCurrentInterface();
        IDialerPlugin dialer = GetCurrentPlugin();

        if (dialer == null) return true; // fail open for now; if there is no plugin that is fine.

        try
        {
            Log.Debug("calling PreStartup on plugin " + dialer.Name);
            // The plug-in's bool is returned unchanged; the code below only adds error details
            // when it is false.
            bool res = dialer.PreStartup(copyData(iface));
            if (res == false)
            {
                string err = dialer.GetLastError();
                // Example: GetLastError returning "no modem" gives "plugin X failed during startup
                // - no modem"; null gives "plugin X failed during startup" with no suffix.
                if (err == null) err = string.Empty; else err = " - " + err;
                // The four steps use four consecutive codes, so the code tells PreStartup from
                // PostStartup even though both write the same "failed during startup" text.
                LastError.SetErrorCode(3472924673u);
                LastError.SetErrorText("plugin " + dialer.Name + " failed during startup" + err);
            }
            return res;
        }
        catch (Exception ex)
        {
            // The log gets the whole exception with its stack; LastError keeps only its Message.
            Log.Error("plugin " + dialer.Name + " failed during startup", ex);
            LastError.SetErrorCode(3472924673u);
            LastError.SetErrorText("plugin " + dialer.Name + " threw an exception during startup: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Call the plugin's poststartup method.
    /// </summary>
    public static bool RunPostStartup()
    {
        InterfaceData iface = GetCurrentInterface();
        IDialerPlugin dialer = GetCurrentPlugin();

        if (dialer == null) return true; // fail open for now; if there is no plugin that is fine.

        try
        {
            Log.Debug("calling PostStartup on plugin " + dialer.Name);
            // Same flow as RunPreStartup, with PostStartup and its own error code.
            bool res = dialer.PostStartup(copyData(iface));
            if (res == false)
            {
                string err = dialer.GetLastError();
                if (err == null) err = string.Empty; else err = " - " + err;
                LastError.SetErrorCode(3472924674u);
                LastError.SetErrorText("plugin " + dialer.Name + " failed during startup" + err);
            }
            return res;
        }
        catch (Exception ex)
        {
            Log.Error("plugin " + dialer.Name + " failed during startup", ex);
            LastError.SetErrorCode(3472924674u);
            LastError.SetErrorText("plugin " + dialer.Name + " threw an exception during startup: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Call the plugin's preshutdown method.
    /// </summary>
    public static bool RunPreShutdown()
    {
        InterfaceData iface = GetCurrentInterface();
        IDialerPlugin dialer = GetCurrentPlugin();

        if (dialer == null) return true; // fail open for now; if there is no plugin that is fine.

        try
        {
            Log.Debug("calling PreShutdown on plugin " + dialer.Name);
            // Same flow as the startup steps, but the texts say shutdown and the code is the
            // PreShutdown one.
            bool res = dialer.PreShutdown(copyData(iface));
            if (res == false)
            {
                string err = dialer.GetLastError();
                if (err == null) err = string.Empty; else err = " - " + err;
                LastError.SetErrorCode(3472924675u);
                LastError.SetErrorText("plugin " + dialer.Name + " failed during shutdown" + err);
            }
            return res;
        }
        catch (Exception ex)
        {
            Log.Error("plugin " + dialer.Name + " failed during shutdown", ex);
            LastError.SetErrorCode(3472924675u);
            LastError.SetErrorText("plugin " + dialer.Name + " threw an exception during shutdown: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Call the plugin's postshutdown method.
    /// </summary>
    public static bool RunPostShutdown()
    {
        InterfaceData iface = GetCurrentInterface();
        IDialerPlugin dialer = GetCurrentPlugin();

        if (dialer == null) return true; // fail open for now; if there is no plugin that is fine.

        try
        {
            Log.Debug("calling PostShutdown on plugin " + dialer.Name);
            // Same flow as RunPreShutdown, with PostShutdown and its own error code.
            bool res = dialer.PostShutdown(copyData(iface));
            if (res == false)
            {
                string err = dialer.GetLastError();
                if (err == null) err = string.Empty; else err = " - " + err;
                LastError.SetErrorCode(3472924676u);
                LastError.SetErrorText("plugin " + dialer.Name + " failed during shutdown" + err);
            }
            return res;
        }
        catch (Exception ex)
        {
            Log.Error("plugin " + dialer.Name + " failed during shutdown", ex);
            LastError.SetErrorCode(3472924676u);
            LastError.SetErrorText("plugin " + dialer.Name + " threw an exception during shutdown: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Notifications return nothing: with no plug-in they do nothing, and plug-in exceptions are
    /// logged and swallowed so the caller carries on. No LastError is written.
    /// </summary>
    public static void NotifyClientConnect(int used)
    {
        InterfaceData iface = GetCurrentInterface();
        IDialerPlugin dialer = GetCurrentPlugin();

        if (dialer == null) return;

        try
        {
            Log.Debug("calling OnClientConnect on plugin " + dialer.Name);
            // used is passed to the plug-in unchanged.
            dialer.OnClientConnect(copyData(iface), used);
        }
        catch (Exception ex)
        {
            Log.Error("plugin " + dialer.Name + ".onClientConnect threw an exception", ex);
        }
    }

    /// <summary>
    /// Tells the plug-in whether the hotspot is idle; handled like NotifyClientConnect.
    /// </summary>
    public static void NotifyIdle(bool idle)
    {
        InterfaceData iface = GetCurrentInterface();
        IDialerPlugin dialer = GetCurrentPlugin();

        if (dialer == null) return;

        try
        {
            Log.Debug("calling OnIdle on plugin " + dialer.Name + ": " + idle);
            dialer.OnIdle(copyData(iface), idle);
        }
        catch (Exception ex)
        {
            Log.Error("plugin " + dialer.Name + ".OnIdle threw an exception", ex);
        }
    }

    /// <summary>
    /// Unlike the start and stop steps, a throwing IsOkToPause counts as yes, and no LastError is
    /// written.
    /// </summary>
    public static bool CheckOkToPause()
    {
        InterfaceData iface = GetCurrentInterface();
        IDialerPlugin dialer = GetCurrentPlugin();

        if (dialer == null) return true; // fail open for now; if there is no plugin that is fine.

        try
        {
            Log.Debug("calling IsOkToPause on plugin " + dialer.Name);
            return dialer.IsOkToPause(copyData(iface));
        }
        catch (Exception ex)
        {
            Log.Error("plugin " + dialer.Name + ".IsOkToPause threw an exception", ex);
            return true;
        }
    }

    /// <summary>
    /// Get the InterfaceData associated with the current internet interface, if any.
    /// </summary>
    /// <returns></returns>
    private static InterfaceData GetCurrentInterface()
    {
        // The loop does not break, so when several entries match internetGuid the last one wins.
        // Any exception, such as a null state or settings, yields null.
        InterfaceData iface = null;
        try
        {
            IxledorState cs = IxledorNOWService.GetIxledorState();
            foreach (InterfaceData i in cs.interfaceList)
            {
                if (Ixledor.Library.Comparators.CompareGuidStrings(i.Guid, cs.data.internetGuid))
                {
                    iface = i;
                }
            }
        }
        catch (Exception) { /* just return null */ }
        return iface;
    }

    /// <summary>
    /// Does its own GetCurrentInterface lookup, so each public method reads the service state
    /// twice: once for iface and once here.
    /// </summary>
    private static IDialerPlugin GetCurrentPlugin()
    {
        IDialerPlugin plugin = null;
        try
        {
            InterfaceData iface = GetCurrentInterface();
            // A null interface or a null dialerPlugin gives null, which callers treat as having no
            // plug-in.
            if (iface != null) plugin = iface.dialerPlugin;
        }
        catch (Exception) { /* just return null */ }
        return plugin;
    }
}
