using System;
using Ralrelia.Guest.Core.Services.Vds.Structs;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// Subsystem event payload within Notification.
    /// </summary>
    public struct SubSystemNotification
    {
        /// <summary>
        /// The subsystem event type.
        /// </summary>
        public Enums.EventType Event;

        /// <summary>
        /// The subystem id.
        /// </summary>
        public Guid SubSystemId;
    }
}
