using System;
using Ralrelia.Guest.Core.Services.Vds.Enums;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// Disk extent.
    /// </summary>
    public struct DiskExtent
    {
        /// <summary>
        /// A windows guid for this disk extent.
        /// </summary>
        public Guid DiskId;

        /// <summary>
        /// Type of disk extent: data, metadata, public, etc.
        /// </summary>
        public DiskExtentType Type;

        /// <summary>
        /// Offset on disk [in bytes].
        /// </summary>
        public ulong Offset;

        /// <summary>
        /// Size of disk [in bytes].
        /// </summary>
        public ulong Size;

        /// <summary>
        /// Which volume this disk extent is from.
        /// </summary>
        public Guid VolumeId;

        /// <summary>
        /// The plex ID for this disk extent.
        /// </summary>
        public Guid PlexId;

        /// <summary>
        /// The member index for this disk extent.
        /// </summary>
        public uint MemberIndex;
    }
}
