using System;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// Target event payload within Notification.
    /// </summary>
    public struct TargetNotification
    {
        public Enums.EventType Event;
        public Guid TargetId;
    }
}
