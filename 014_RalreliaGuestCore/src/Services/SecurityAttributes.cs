using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;

namespace Ralrelia.Guest.Core.Services
{
    /// <summary>
    /// The managed form of SECURITY_ATTRIBUTES that SecurityAttributesMarshaller passes to native
    /// calls.
    /// </summary>
    public class SecurityAttributes
    {
        public ObjectSecurity SecurityDescriptor { get; set; }

        public bool InheritHandle { get; set; }
    }

    /// <summary>
    /// SECURITY_ATTRIBUTES as native code reads it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NativeSecurityAttributes
    {
        public static readonly uint Size = (uint)Marshal.SizeOf(typeof(NativeSecurityAttributes));

        public uint nLength;
        public IntPtr lpSecurityDescriptor;
        [MarshalAs(UnmanagedType.Bool)] public bool bInheritHandle;
    }
}
