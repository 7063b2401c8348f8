using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    /// <summary>
    /// This internal class is an event derived from FsmWaitableEvent.
    /// It's discriminent is EventIds.SwitchToRemoteConsoleFusAccept (=76).
    /// </summary>
    internal class FsmEventSwitchToRemoteConsoleFusAccept : FsmWaitableEvent
    {
        // _notificationType designates the fast user switching notification.
        private FusChoiceDialogNotificationType _notificationType;

        /// <summary>
        /// Constructor
        /// </summary>
        public FsmEventSwitchToRemoteConsoleFusAccept(FusChoiceDialogNotificationType notificationType)
            : base(EventIds.SwitchToRemoteConsoleFusAccept)
        {
            // Carries the user's answer to the console fast-user-switching dialog.
            _notificationType = notificationType;
        }

        /// <summary>
        /// This property provides the _notificationType private field.
        /// </summary>
        public FusChoiceDialogNotificationType NotificationType
        {
            get { return _notificationType; }
        }
    }
}
