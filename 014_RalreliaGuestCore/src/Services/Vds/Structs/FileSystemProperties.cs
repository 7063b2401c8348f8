using System;
using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Vds.Enums;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// Free space in bytes is AvailableAllocationUnits times AllocationUnitSize, for example 1000
    /// units of 4096 bytes give 4,096,000 bytes.
    /// </summary>
    public struct FileSystemProperties
    {
        /// <summary>
        /// File system type associated with the file system.
        /// </summary>
        public FileSystemType Type;

        /// <summary>
        /// ID of the volume.
        /// </summary>
        public Guid VolumeId;

        /// <summary>
        /// File system flags.
        /// </summary>
        public FileSystemFlags Flags;

        /// <summary>
        /// Total allocation units
        /// </summary>
        public ulong TotalAllocationUnits;

        /// <summary>
        /// Available allocation units.
        /// </summary>
        public ulong AvailableAllocationUnits;

        /// <summary>
        /// Allocation unit size.
        /// </summary>
        public uint AllocationUnitSize;

        /// <summary>
        ///  Label for the file system;
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Label;
    }
}
