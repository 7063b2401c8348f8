/*
 * Sequential-layout mirror of the Win32 security attributes block; callers set Length to its
 * marshaled size.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Utils.Kernel32
{
    [StructLayout(LayoutKind.Sequential)]
    public struct SECURITY_ATTRIBUTES
    {
        public uint Length;
        public IntPtr SecurityDescriptor;
        public bool InheritHandle;
    }
}
