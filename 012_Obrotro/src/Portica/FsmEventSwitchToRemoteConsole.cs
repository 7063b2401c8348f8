using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    /// <summary>
    /// This internal class is an event derived from FsmWaitableEvent.
    /// It's discriminent is EventIds.SwitchToRemoteConsole (=71).
    /// </summary>
    internal class FsmEventSwitchToRemoteConsole : FsmWaitableEvent
    {
        // _sessionId represents the console  session id.
        private int _sessionId;
        // _userSid designates the user ' security identifier.
        private string _userSid;

        /// <summary>
        /// Constructor
        /// </summary>
        public FsmEventSwitchToRemoteConsole(int sessionId, string userSid)
            : base(EventIds.SwitchToRemoteConsole)
        {
            // Carries the console session ID and the user SID for the switch.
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
