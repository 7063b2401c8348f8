using System;
using System.Runtime.InteropServices;

namespace Ralrelia.Guest.Core.Services
{
    /// <summary>
    /// SHFILEINFO, filled by SHGetFileInfo according to the ShellFileInfoOptions asked for.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ShellFileInfo
    {
        public IntPtr IconHandle;
        public int IconIndex;
        public uint Attributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string DisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string TypeName;
    }
}
