using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using log4net;

namespace Ixledor.Library
{
    /// <summary>
    /// Runs command lines through the shell (cmd.exe on Windows, /bin/sh elsewhere) and returns
    /// the exit code; negative when the command could not run or timed out.
    /// </summary>
    public static class Commands
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Commands));

        public static int ExecuteCommand(string cmd)
        {
            string output;
            return ExecuteCommand(cmd, out output);
        }

        public static int ExecuteCommand(string cmd, out string output)
        {
            output = string.Empty;
            return Run(cmd, ref output, Timeout.Infinite);
        }

        /// <summary>
        /// Waits up to timeout seconds; on timeout the shell is killed, output holds what it wrote
        /// so far and the result is -2.
        /// </summary>
        public static int ExecuteCommand(string cmd, ref string output, int timeout)
        {
            return Run(cmd, ref output, timeout * 1000);
        }

        private static int Run(string cmd, ref string output, int timeoutMilliseconds)
        {
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            ProcessStartInfo info = new ProcessStartInfo(windows ? "cmd.exe" : "/bin/sh", windows ? "/c " + cmd : string.Empty);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardInput = !windows;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            StringBuilder text = new StringBuilder();
            DataReceivedEventHandler collect = (sender, e) =>
            {
                if (e.Data != null)
                {
                    lock (text)
                    {
                        text.AppendLine(e.Data);
                    }
                }
            };
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo = info;
                    process.OutputDataReceived += collect;
                    process.ErrorDataReceived += collect;
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    if (!windows)
                    {
                        // The shell reads the command line from its input, so it needs no quoting.
                        process.StandardInput.WriteLine(cmd);
                        process.StandardInput.Close();
                    }
                    int result = -2;
                    if (process.WaitForExit(timeoutMilliseconds))
                    {
                        process.WaitForExit();
                        result = process.ExitCode;
                    }
                    else
                    {
                        process.Kill();
                    }
                    lock (text)
                    {
                        output = text.ToString();
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Could not run: " + cmd, ex);
                return -1;
            }
        }
    }
}
