using System;
using Ralrelia.Guest.Core.Services.Vds.Structs;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// Volume event payload; PercentCompleted reports progress of long operations.
    /// </summary>
    public struct VolumeNotification
    {
        /// <summary>
        /// The volume event type.
        /// </summary>
        public Enums.EventType Event;

        /// <summary>
        /// The volume id.
        /// </summary>
        public Guid VolumeId;

        /// <summary>
        /// The plex id.
        /// </summary>
        public Guid PlexId;

        /// <summary>
        /// The percentage that formatting / etc is complete on the volume.
        /// </summary>
        public uint PercentCompleted;
    }
}
