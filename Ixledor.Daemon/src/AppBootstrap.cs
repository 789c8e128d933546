/*
 * Starts the daemon process: the constructor first routes unhandled exceptions from any thread and
 * from the Windows Forms message loop to OnUnhandledException, then creates a process dump and the
 * working directories, logs the current directory, and loads IxledorNOWService last. The partial
 * class shares a ServiceHost, a mutex and a logger as static state.
 */
using Ixledor.Daemon;
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;

internal sealed partial class AppBootstrap
{
    protected static ServiceHost ServiceHost;

    /// <summary>
    /// Win32 dbghelp export that writes a minidump of the given process to an open file handle.
    /// </summary>
    [DllImport("dbghelp.dll")]
    public static extern Boolean MiniDumpWriteDump(IntPtr hProcess, Int32 processId, IntPtr hFile, int dumpType, IntPtr exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);

    public AppBootstrap()
    {
        AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(OnUnhandledException);
        // This must run before any form or control is created, or Windows Forms throws. The
        // handlers are attached before the other steps so that a failure in them still reaches
        // OnUnhandledException.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += new ThreadExceptionEventHandler(OnUnhandledException);
        DumpCurrentProcess();
        InitializeDirectories();
        Log.Debug(StringLookup.tg(-1355908328));
        Log.Debug(StringLookup.tg(-1355908308) + Directory.GetCurrentDirectory());
        IxledorNOWService.Load();
    }

    private static object lockObject = new object();

    public static Mutex SingleInstanceMutex = new Mutex();

    protected static readonly ILog Log = LogManager.GetLogger(typeof(AppBootstrap));
}
