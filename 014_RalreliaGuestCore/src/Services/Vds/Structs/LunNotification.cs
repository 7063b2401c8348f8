using System;
using Ralrelia.Guest.Core.Services.Vds.Structs;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// LUN event payload within Notification.
    /// </summary>
    public struct LunNotification
    {
        /// <summary>
        /// The LUN Event type.
        /// </summary>
        public Enums.EventType Event;

        /// <summary>
        /// The LUN ID 
        /// </summary>
        public Guid LunId;
    }
}
