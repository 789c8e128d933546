using System;
using System.Runtime.InteropServices;

sealed partial class NativeMethods
{
    [DllImport("ole32.dll")]
    public static extern int CoInitializeSecurity(IntPtr pVoid, int cAuthSvc, IntPtr asAuthSvc, IntPtr pReserved1, AccessFlags dwAuthnLevel, OpenMode dwImpLevel, IntPtr pReserved2, FileFlags dwCapabilities, IntPtr pReserved3);
}
