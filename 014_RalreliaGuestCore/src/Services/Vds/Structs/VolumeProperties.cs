using System;
using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Vds.Enums;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// Sequential layout; Name is marshalled as a wide-string pointer.
    /// </summary>
    public struct VolumeProperties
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
        /// Size of the volume (in bytes). For VolumeProperties or NativeVolumeProperties.
        /// </summary>
        public ulong Size;

        /// <summary>
        /// Volume flags. For VolumeProperties or NativeVolumeProperties.
        /// </summary>
        public VolumeFlags Flags;

        /// <summary>
        /// Recommended file system. For VolumeProperties or NativeVolumeProperties.
        /// </summary>
        public FileSystemType RecommendedFileSystemType;

        /// <summary>
        /// Volume name (for VolumeProperties or LanManagerVolumeProperties only).
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Name;
    }
}
