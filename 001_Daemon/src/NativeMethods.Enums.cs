/// <summary>
/// The authentication level, impersonation level and capabilities of CoInitializeSecurity.
/// </summary>
sealed partial class NativeMethods
{
    public enum AccessFlags
    {
        None = 1
    }

    public enum OpenMode
    {
        OpenExisting = 3
    }

    public enum FileFlags
    {
        None = 0
    }
}
