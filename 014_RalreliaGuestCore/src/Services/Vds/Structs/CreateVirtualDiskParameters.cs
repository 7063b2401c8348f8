/*
 * Carries the inputs for creating a virtual disk: unique ID, maximum size, block and sector sizes,
 * and parent and source paths marshalled as wide-string pointers.
 */
using System;
using System.Runtime.InteropServices;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    public struct CreateVirtualDiskParameters
    {
        public Guid UniqueId;
        public ulong MaximumSize;
        public uint BlockSizeInBytes;
        public uint SectorSizeInBytes;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string ParentPath;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string SourcePath;
    }
}
