using System;

/// <summary>
/// The flags of SetThreadExecutionState.
/// </summary>
[Flags]
internal enum ExecutionState : uint
{
    SystemRequired = 0x00000001,
    Continuous = 0x80000000
}
