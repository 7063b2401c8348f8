using System;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// Controller event payload, laid out at offset 8 inside Notification.
    /// </summary>
    public struct ControllerNotification
    {
        /// <summary>
        /// The controller event type.
        /// </summary>
        public Enums.EventType Event;

        /// <summary>
        /// Controller IDentifier.
        /// </summary>
        public Guid ControllerId;
    }
}
