/*
 * Adapts the Hotspot application's startup settings in the same shape as the Dispatch adapter,
 * sharing the same run key but with its own theme name and GUI sub-path. Functionality autostart
 * goes through a WCF client created fresh for each get or set. Each call wraps failures in an
 * exception carrying the startup message, with the original as the inner exception. The finally
 * block releases any client that was created, closing it and falling back to Abort when Close
 * throws.
 */
using System;
using System.Drawing;
using IxledorTheme.HotspotTheme;
using Ixledor.BuildProps;
using Ixledor.Library;
using Ixledor.Plugin;
using Ixledor.Restoration;
using Ixledor.ServiceComms.IxledorNOWServiceClient;

sealed class HotspotStartupOptions : ApplicationStartupOptions
{

    public HotspotStartupOptions()
    {
        Theme theme = new Theme();

        using (Icon icon = new Icon(theme.AppIcon, 128, 128))
        {
            applicationIcon = icon.ToBitmap();
        }
        applicationName = theme.NameLong;
        // The functionality caption uses the resume string, where the Dispatch adapter uses the
        // list string.
        functionalityStartupText = LibraryFunctions.StartupStrings.AutoStartResume;
        interfaceStartupText = LibraryFunctions.StartupStrings.AutoStartSystray;
    }

    public override bool StateInterface
    {
        get
        {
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
                // Both adapters write under the same run key; their values differ only by theme
                // name and GUI sub-path.
                Registry.WriteString(Microsoft.Win32.RegistryHive.LocalMachine, LibraryFunctions.StartupStrings.AutoStartGuiRunRegKey, (new Theme()).NameLong, Directories.Install(Props.ProductTag) + LibraryFunctions.StartupStrings.InstallSubPathIxledorGui);
            }
        }
    }


    public override bool StateFunctionality
    {
        get
        {
            // Starting at null lets the finally block skip cleanup when the constructor itself
            // threw.
            IxledorWCFClient client = null;
            try
            {
                client = new IxledorWCFClient();
                return client.GetStartupResume();
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(LibraryFunctions.StartupStrings.StartupAdapterFunctionalityExceptionGet, ex);
            }
            finally
            {
                // Close gets its own try so that if it throws, for example on a faulted channel,
                // the client is aborted and that exception is swallowed, leaving the returned
                // value or the wrapped exception unchanged.
                try
                {
                     if (client != null)
                     {
                         client.Close();
                         client = null;
                     }
                }
                catch (System.Exception )
                {
                    if (client != null)
                    {
                        client.Abort();
                        client = null;
                    }
                }
            } 
        }
        set
        {
            IxledorWCFClient client = null;
            try
            {
                client = new IxledorWCFClient();
                client.SetStartupResume(value);
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(LibraryFunctions.StartupStrings.StartupAdapterFunctionalityExceptionGet, ex);
            }
            finally
            {
                try
                {
                    if (client != null)
                    {
                        client.Close();
                        client = null;
                    }
                }
                catch (System.Exception)
                {
                    if (client != null)
                    {
                        client.Abort();
                        client = null;
                    }
                }
            }  
        }
    }

    public override void Shutdown()
    {
        Commands.ExecuteCommand(LibraryFunctions.StartupStrings.HwndCommandIxledorShutdown);
    }

}
