using System.Runtime.InteropServices;
using Ixledor.Daemon;

/// <summary>
/// Keeps the system awake while the hotspot is running
/// </summary>
sealed partial class PowerStateManager
{
    [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern ExecutionState SetThreadExecutionState(ExecutionState state);

    /// <summary>
    /// The current power managment system state
    /// </summary>
    public static PowerManagementState CurrentState = PowerManagementState.RUNNING;

    /// <summary>
    /// Keeps the system from going to sleep until AllowSleep is called
    /// </summary>
    public static void PreventSleep()
    {
        // Continuous keeps this request until the next call, but it applies only to the calling
        // thread, so AllowSleep must run on that same thread.
        SetThreadExecutionState(ExecutionState.Continuous | ExecutionState.SystemRequired);
    }

    /// <summary>
    /// Returns to the regular power managment algorithms
    /// </summary>
    public static void AllowSleep()
    {
        // Continuous with no other flags clears the requirement set by PreventSleep.
        SetThreadExecutionState(ExecutionState.Continuous);
    }
}
