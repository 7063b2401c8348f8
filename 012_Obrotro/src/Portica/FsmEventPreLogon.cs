using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    /// <summary>
    /// This internal class is an event derived from FsmWaitableEvent.
    /// It's discriminent is EventIds.PreLogon (=24).
    /// </summary>
    internal class FsmEventPreLogon : FsmWaitableEvent
    {
        // _userSid designates the user's security identifier.
        string _userSid;

        /// <summary>
        /// Constructor
        /// </summary>
        public FsmEventPreLogon(string userSid)
            : base(EventIds.PreLogon)
        {
            // The SID is kept as a string, as given.
            _userSid = userSid;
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
