/*
 * Mirrors a native logon notification record for marshaling. The strings travel as pointers to
 * UTF-16 text and the IntPtr fields are pointer-sized, so the struct size differs between 32-bit
 * and 64-bit processes.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Portica
{
    /// <summary>
    /// Logon notification information.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WLX_NOTIFICATION_INFO
    {
        public int Size;
        public int Flags;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string UserName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Domain;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string WindowStation;
        public IntPtr hUserToken;
        public IntPtr hDesktop;
        public IntPtr pStatusCallback;
    }
}
