using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    /// <summary>
    /// This internal class is an event derived from FsmWaitableEvent.
    /// It's discriminent is EventIds.SwitchToRemoteSessionFusNotice (=73).
    /// </summary>
    internal class FsmEventSwitchToRemoteSessionFusNotice : FsmWaitableEvent
    {
        // _sessionId represents the session id.
        private int _sessionId;
        // _userSid designates the use r's security identifier.
        private string _userSid;

        /// <summary>
        /// Constructor
        /// </summary>
        public FsmEventSwitchToRemoteSessionFusNotice(int sessionId, string userSid)
            : base(EventIds.SwitchToRemoteSessionFusNotice)
        {
            // Carries the session and SID for the fast-user-switching notice step.
            _sessionId = sessionId;
            _userSid = userSid;
        }

        /// <summary>
        /// This property provides the _sessionId private field.
        /// </summary>
        public int SessionId
        {
            get { return _sessionId; }
        }

        /// <summary>
        /// This property provides the _userSid private field.
        /// </summary>
        public string UserSid
        {
            get { return _userSid; }
        }
    }
}
