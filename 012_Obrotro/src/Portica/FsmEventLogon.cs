using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    /// <summary>
    /// This internal class is an event derived from FsmEvent.
    /// It's discriminent is EventIds.Logon (=20).
    /// </summary>
    internal class FsmEventLogon : FsmEvent
    {
        // _username designates the username.
        private string _username;
        // _domain designates the user domain.
        private string _domain;

        /// <summary>
        /// Constructor
        /// </summary>
        public FsmEventLogon(string username, string domain)
            : base(EventIds.Logon)
        {
            // Username and domain are stored separately, as given, without validation.
            _username = username;
            _domain = domain;
        }

        /// <summary>
        /// This property provides the _username private field.
        /// </summary>
        public string Username
        {
            get { return _username; }
        }

        /// <summary>
        /// This property provides the _domain private field.
        /// </summary>
        public string Domain
        {
            get { return _domain; }
        }
    }
}
