using System;
using Ralrelia.Guest.Core.Services.Vds.Structs;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// Drive letter event payload within Notification.
    /// </summary>
    public struct DriveLetterNotification
    {
        /// <summary>
        /// The !Drive Letter! Event type.
        /// </summary>
        public Enums.EventType Event;

        /// <summary>
        /// The letter of the drive letter that has changed.
        /// </summary>
        public char Letter;

        /// <summary>
        /// The volume that this Drive Letter is related to.
        /// </summary>
        public Guid volumeId;
    }
}
