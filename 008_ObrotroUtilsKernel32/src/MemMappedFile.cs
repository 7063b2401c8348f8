using System;
using System.Runtime.InteropServices;

namespace Obrotro.Utils.Kernel32
{
    public static class MemMappedFile
    {
        public const uint PAGE_READWRITE = 0x04;
        public const uint FILE_MAP_WRITE = 0x0002;

        [DllImport("kernel32.dll", EntryPoint = "CreateFileMappingW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr NativeCreateFileMapping(IntPtr hFile, ref SECURITY_ATTRIBUTES lpAttributes, uint flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName);

        [DllImport("kernel32.dll", EntryPoint = "MapViewOfFile", SetLastError = true)]
        private static extern IntPtr NativeMapViewOfFile(IntPtr hFileMappingObject, uint dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, UIntPtr dwNumberOfBytesToMap);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

        /// <summary>
        /// hFile 0xFFFFFFFF (INVALID_HANDLE_VALUE) backs the mapping with the paging file; it is
        /// widened with its sign so that it stays -1 in a 64-bit process.
        /// </summary>
        public static IntPtr CreateFileMapping(uint hFile, ref SECURITY_ATTRIBUTES lpAttributes, uint flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName)
        {
            return NativeCreateFileMapping(new IntPtr(unchecked((int)hFile)), ref lpAttributes, flProtect, dwMaximumSizeHigh, dwMaximumSizeLow, lpName);
        }

        public static IntPtr MapViewOfFile(IntPtr hFileMappingObject, uint dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, uint dwNumberOfBytesToMap)
        {
            return NativeMapViewOfFile(hFileMappingObject, dwDesiredAccess, dwFileOffsetHigh, dwFileOffsetLow, new UIntPtr(dwNumberOfBytesToMap));
        }
    }
}
