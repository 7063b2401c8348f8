using System;
using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Vds.Enums;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// Sequential layout; the count and buffer at the end describe the unique ID.
    /// </summary>
    public struct NativeVolumeProperties2
    {
        /// <summary>
        /// Volume ID.
        /// </summary>
        public Guid Id;

        /// <summary>
        /// Type of the volume.
        /// </summary>
        public VolumeType Type;

        /// <summary>
        /// Status of the volume.
        /// </summary>
        public VolumeStatus Status;

        /// <summary>
        /// Health of the volume.
        /// </summary>
        public HealthStatus Health;

        /// <summary>
        /// State of the volume.
        /// </summary>
        public TransitionState TransitionState;

        /// <summary>
        /// Size of the volume (in bytes). For NativeVolumeProperties2 and beyond.
        /// </summary>
        public ulong Size;

        /// <summary>
        /// Volume flags. For NativeVolumeProperties2 and beyond.
        /// </summary>
        public VolumeFlags Flags;

        /// <summary>
        /// Recommended file system. For NativeVolumeProperties2 and beyond.
        /// </summary>
        public FileSystemType RecommendedFileSystemType;

        /// <summary>
        /// Volume unique ID length. For NativeVolumeProperties2 only.
        /// </summary>
        public uint UniqueIdLength;

        /// <summary>
        /// Name of the volume. For NativeVolumeProperties2 only.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Name;

        /// <summary>
        /// Volume unique ID. For NativeVolumeProperties2 only.
        /// </summary>
        public IntPtr UniqueId;
    }
}
