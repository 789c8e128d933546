/*
 * Logs the process's unhandled exceptions as fatal, writes a minidump of the current process into
 * the Logs folder, and creates the product's Cache, Control, Logs and Settings folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Ixledor;
using Ixledor.Library;

internal sealed partial class AppBootstrap
{
    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // The exception object may be of a type other than Exception; the as cast then passes null
        // to the log.
        Log.Fatal("Unhandled exception", e.ExceptionObject as Exception);
    }

    private static void OnUnhandledException(object sender, ThreadExceptionEventArgs e)
    {
        Log.Fatal("Unhandled thread exception", e.Exception);
    }

    /// <summary>
    /// Writes a minidump of the service process at start into the Logs folder; where no dump can
    /// be written the empty file is removed.
    /// </summary>
    private static void DumpCurrentProcess()
    {
        string path = null;
        try
        {
            bool written;
            using (Process process = Process.GetCurrentProcess())
            {
                // The name joins the process id and the local time as yyyyMMddHHmmss, so dumps of
                // different processes or different seconds get different names.
                path = Directories.Logs(BuildVersion.ProductTag) + "Ixledor.Hotspot." + process.Id + "-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".DMP";
                using (FileStream file = File.Create(path))
                {
                    written = MiniDumpWriteDump(process.Handle, process.Id, file.SafeFileHandle.DangerousGetHandle(), 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                }
            }
            // The file is created before the dump is written, so a failed write would leave an
            // empty file behind; it is deleted here.
            if (!written)
            {
                File.Delete(path);
                Log.Debug("No minidump written");
            }
        }
        catch (Exception ex)
        {
            Log.Debug("No minidump written", ex);
            // path is still null when the failure came before the name was built, and then there
            // is nothing to delete.
            try { if (path != null) File.Delete(path); } catch (Exception) { }
        }
    }

    private static void InitializeDirectories()
    {
        foreach (string folder in new[] { Directories.Cache(BuildVersion.ProductTag), Directories.Control(BuildVersion.ProductTag),
            Directories.Logs(BuildVersion.ProductTag), Directories.Settings(BuildVersion.ProductTag) })
        {
            Directory.CreateDirectory(folder);
        }
    }
}
