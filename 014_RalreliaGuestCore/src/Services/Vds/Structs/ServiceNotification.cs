namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// Service event payload within Notification.
    /// </summary>
    public struct ServiceNotification
    {
        /// <summary>
        /// Service event type.
        /// </summary>
        public Enums.EventType Event;

        /// <summary>
        /// The recover action associated with the event.
        /// </summary>
        public Enums.RecoverAction action;
    }
}
