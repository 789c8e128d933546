/// <summary>
/// The authentication level, impersonation level and capabilities of CoInitializeSecurity.
/// </summary>
sealed partial class NativeMethods
{
    public enum RpcAuthnLevel
    {
        None = 1
    }

    public enum RpcImpLevel
    {
        Impersonate = 3
    }

    public enum EoAuthnCap
    {
        None = 0
    }
}
