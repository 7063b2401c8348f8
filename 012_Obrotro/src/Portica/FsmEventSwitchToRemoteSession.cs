using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    /// <summary>
    /// This internal class is an event derived from FsmWaitableEvent.
    /// It's discriminent is EventIds.SwitchToRemoteSession (=72).
    /// </summary>
    internal class FsmEventSwitchToRemoteSession : FsmWaitableEvent
    {
        // _sessionId represents the session id.
        private int _sessionId;
        // _userSid designates the user 's security identifier.
        private string _userSid;

        /// <summary>
        /// Constructor
        /// </summary>
        public FsmEventSwitchToRemoteSession(int sessionId, string userSid)
            : base(EventIds.SwitchToRemoteSession)
        {
            // Carries the target session and the user SID needed for the switch.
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
