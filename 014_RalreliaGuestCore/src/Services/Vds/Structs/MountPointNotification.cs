using System;
using Ralrelia.Guest.Core.Services.Vds.Structs;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// Mount point event payload within Notification.
    /// </summary>
    public struct MountPointNotification
    {
        /// <summary>
        /// The mount point event type.
        /// </summary>
        public Enums.EventType Event;

        /// <summary>
        /// The volume with the mount point.
        /// </summary>
        public Guid VolumeId;
    }
}
