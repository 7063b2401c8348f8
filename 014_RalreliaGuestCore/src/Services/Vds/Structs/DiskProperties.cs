using System;
using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Vds.Enums;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// Properties of a disk.
    /// </summary>
    public struct DiskProperties
    {
        /// <summary>
        /// The alignment, in bytes, of the partition of a new user layer.
        /// </summary>
        public const uint UserLayerAlignment = 1024 * 1024;

        /// <summary>
        /// ID associated with the disk.
        /// </summary>
        public Guid Id;

        /// <summary>
        /// Status of the disk [online, etc.]
        /// </summary>
        public DiskStatus Status;

        /// <summary>
        /// Reservation mode [exclusive, shared, etc.]
        /// </summary>
        public LunReserveMode ReserveMode;

        /// <summary>
        /// Health of the disk. (unknown, healthy, etc.)
        /// </summary>
        public HealthStatus Health;

        /// <summary>
        /// Device type (tape, printer, disk, an unknown type, etc.)
        /// </summary>
        public DeviceType DeviceType;

        /// <summary>
        /// Type of the storage media (fixed, removable, unkonwn?)
        /// </summary>
        public StorageMediaType MediaType;

        /// <summary>
        /// Size of the disk in bytes.
        /// </summary>
        public ulong Size;

        /// <summary>
        /// Number of bytes per sector
        /// </summary>
        public uint BytesPerSector;
        
        /// <summary>
        /// Sectors per track of the disk.
        /// </summary>
        public uint SectorsPerTrack;

        /// <summary>
        /// Tracks per cylinder of the disk.
        /// </summary>
        public uint TracksPerCylinder;

        /// <summary>
        /// Flags of the disk
        /// </summary>
        public DiskFlags Flags;

        /// <summary>
        /// Bus type [USB, ATAPI, Fibre, etc.]
        /// </summary>
        public StorageBusType BusType;

        /// <summary>
        /// Covers PartitionStyle and Associated Data struct members
        /// </summary>
        public PartitionStyle PartitionStyle;

        /// <summary>
        /// Union keyed by PartitionStyle: Signature for MBR disks, DiskGuid for GPT disks.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct DiskSignatureOrGuid
        {
            /// <summary>
            /// Only the first four bytes are used for an MBR signature.
            /// </summary>
            [FieldOffset(0)]
            public uint Signature;

            /// <summary>
            /// Overlaps Signature; reading it on an MBR disk yields the signature plus unrelated
            /// bytes.
            /// </summary>
            [FieldOffset(0)]
            public Guid DiskGuid;
        };

        /// <summary>
        /// Interpret according to PartitionStyle above; the field position fixes the layout of the
        /// strings that follow.
        /// </summary>
        public DiskSignatureOrGuid SignatureOrGuid;

        /// <summary>
        /// The disk 'ADDRESS'
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string DiskAddress;

        /// <summary>
        /// The name of the disk.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Name;
        
        /// <summary>
        /// The disk's friendly name.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string FriendlyName;

        /// <summary>
        /// The disk's adapter name.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string AdaptorName;

        /// <summary>
        /// The device path.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string DevicePath;
    }
}
