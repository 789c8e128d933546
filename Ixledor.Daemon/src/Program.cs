/*
 * Entry point of the service process. It sets process-wide COM security, switches the working
 * directory to the install folder, logs the start, and then runs ServiceHost under the service
 * control manager until it stops.
 */
using System;
using System.IO;
using System.ServiceProcess;
using log4net;
using Ixledor;

internal sealed class ServiceLauncher
{
    protected readonly static ILog Logger = LogManager.GetLogger(typeof(ServiceLauncher));

    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    private static void Main()
    {
        int err;
        try
        {
            // CoInitializeSecurity has to be called before COM is used in the process. A nonzero
            // HRESULT ends Main before the service starts, while an exception from the call is
            // ignored and start-up continues.
            err = NativeMethods.CoInitializeSecurity(IntPtr.Zero, -1, IntPtr.Zero, IntPtr.Zero, NativeMethods.RpcAuthnLevel.None, NativeMethods.RpcImpLevel.Impersonate, IntPtr.Zero, NativeMethods.EoAuthnCap.None, IntPtr.Zero);
            if (err != 0)
            {
                System.Console.WriteLine("setenv failed.");
                return;
            }
        }
        catch (Exception)
        {
        }
        // Relative paths used later resolve against the install directory instead of the directory
        // the service was started in.
        Directory.SetCurrentDirectory(Ixledor.Library.Directories.Install(BuildVersion.ProductTag));

        Logger.Info("Ixledor Hotspot PRO Service Application:  " + Ixledor.BuildProps.Props.FullVersionStr + " - " + DateTime.Now.ToLongDateString());

        ServiceBase[] ServicesToRun = new ServiceBase[] {
                        new ServiceHost()
        };
        // Blocks until the services stop, so the stop message is logged only after shutdown.
        ServiceBase.Run(ServicesToRun);
        Logger.Info("Application Stopped: " + Ixledor.BuildProps.Props.FullVersionStr + " - " + DateTime.Now.ToLongDateString());
    }
}
