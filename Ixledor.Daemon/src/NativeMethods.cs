/*
 * Declares a P/Invoke binding to ole32's CoInitializeSecurity, which sets the process-wide COM
 * security defaults.
 */
using System;
using System.Runtime.InteropServices;

sealed partial class NativeMethods
{
    [DllImport("ole32.dll")]
    public static extern int CoInitializeSecurity(IntPtr pVoid, int cAuthSvc, IntPtr asAuthSvc, IntPtr pReserved1, RpcAuthnLevel dwAuthnLevel, RpcImpLevel dwImpLevel, IntPtr pReserved2, EoAuthnCap dwCapabilities, IntPtr pReserved3);
}
