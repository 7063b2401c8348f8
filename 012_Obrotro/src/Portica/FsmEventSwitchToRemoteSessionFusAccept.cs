using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    /// <summary>
    /// This internal class is an event derived from FsmWaitableEvent.
    /// It's discriminent is EventIds.SwitchToRemoteSessionFusAccept (=74).
    /// </summary>
    internal class FsmEventSwitchToRemoteSessionFusAccept : FsmWaitableEvent
    {
        // _notificationType designates the fast user switching notification.
        private FusChoiceDialogNotificationType _notificationType;

        /// <summary>
        /// Constructor
        /// </summary>
        public FsmEventSwitchToRemoteSessionFusAccept(FusChoiceDialogNotificationType notificationType)
            : base(EventIds.SwitchToRemoteSessionFusAccept)
        {
            // Carries the user's choice from the fast-user-switching dialog.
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
