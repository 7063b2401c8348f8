/*
 * Describes one supported file system format in a sequential Unicode layout, with flags, revision
 * and allocation sizes.
 */
using System;
using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Vds.Enums;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FileSystemFormatSupportProperties
    {
        public FileSystemFormatSupportFlags Flags;
        public ushort Revision;
        public uint DefaultAllocationSize;

        /// <summary>
        /// Marshalled inline as 32 uint values rather than as a pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public uint[] AllowedAllocationSizes;

        /// <summary>
        /// Stored inline as 32 Unicode characters, so at most 31 plus the terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Name;
    }
}
