using System;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// Input disk definition.
    /// </summary>
    public struct InputDisk
    {
        /// <summary>
        /// Disk ID.
        /// </summary>
        public Guid DiskId;

        /// <summary>
        /// Disk size.
        /// </summary>
        public ulong Size;

        /// <summary>
        /// Plex ID.
        /// </summary>
        public Guid PlexId;

        /// <summary>
        /// Index of the member.
        /// </summary>
        public uint MemberIndex;
    }
}
