/*
 * Adapts the Dispatch application's startup settings to the options dialog's base type. The
 * constructor fills the inherited icon, name and caption fields from the Dispatch theme. Interface
 * autostart is kept as a local-machine registry run value named after the theme's long name.
 * Functionality autostart is read and written through a service proxy, with any failure rewrapped.
 * Shutdown sends a command string instead of using the proxy.
 */
using System;
using System.Drawing;
using IxledorTheme.DispatchTheme;
using Ixledor.BuildProps;
using Ixledor.Dispatch;
using Ixledor.Library;
using Ixledor.Plugin;
using Ixledor.Restoration;

sealed class DispatchStartupOptions : ApplicationStartupOptions
{

    public DispatchStartupOptions()
    {
        Theme theme = new Theme();

        // The theme icon is taken at 128 by 128 and copied to a bitmap; the using block disposes
        // the Icon once the copy exists, so only the bitmap is kept.
        using (Icon icon = new Icon(theme.AppIcon, 128, 128))
        {
            applicationIcon = icon.ToBitmap();
        }
        applicationName = theme.NameLong;

        functionalityStartupText = LibraryFunctions.StartupStrings.AutoStartList;
        interfaceStartupText = LibraryFunctions.StartupStrings.AutoStartSystray;
    }
    public override bool StateInterface
    {
        get
        {
            // Interface autostart counts as on whenever the value exists; its contents are not
            // checked.
            return Registry.ValueExists(Microsoft.Win32.RegistryHive.LocalMachine, LibraryFunctions.StartupStrings.AutoStartGuiRunRegKey, (new Theme()).NameLong);
        }
        set
        {
            if (!value)
            {
                Registry.DeleteValue(Microsoft.Win32.RegistryHive.LocalMachine, LibraryFunctions.StartupStrings.AutoStartGuiRunRegKey, (new Theme()).NameLong);
            }
            else
            {
                // The value holds the install directory for the product tag joined with the
                // Dispatch GUI sub-path.
                Registry.WriteString(Microsoft.Win32.RegistryHive.LocalMachine, LibraryFunctions.StartupStrings.AutoStartGuiRunRegKey, (new Theme()).NameLong, Directories.Install(Props.ProductTag) + LibraryFunctions.StartupStrings.InstallSubPathDispatchGui);
            }
        }
    }

    public override bool StateFunctionality
    {
        get
        {
            try
            {
                IDispatchCallsProxy proxy = Ixledor.Switchboard.Proxy.GetProxyFor<IDispatchCallsProxy>(Comms.ProxyAppName); //grab service proxy
                return proxy.StartupResume();
            }
            catch (System.Exception ex)
            {
                // Failures from the proxy lookup or the call itself are rethrown with the startup
                // message, keeping the original as the inner exception.
                throw new System.Exception(LibraryFunctions.StartupStrings.StartupAdapterFunctionalityExceptionGet, ex);
            }
        }
        set
        {
            try
            {
                IDispatchCallsProxy proxy = Ixledor.Switchboard.Proxy.GetProxyFor<IDispatchCallsProxy>(Comms.ProxyAppName); //grab service proxy
                proxy.SetStartupResume(value);
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(LibraryFunctions.StartupStrings.StartupAdapterFunctionalityExceptionGet, ex);
            }
        }
    }

    public override void Shutdown()
    {
        Commands.ExecuteCommand(LibraryFunctions.StartupStrings.HwndCommandDispatchShutdown);
    }

}
