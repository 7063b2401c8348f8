using Obrotro.Portica.Base;
using Obrotro.Portica.ICA;

namespace Obrotro.Portica
{
    /// <summary>
    /// This internal class is an event derived from FsmEvent.
    /// It's discriminent is EventIds.RemoteConsoleDisconnect(=2).
    /// </summary>
    internal class FsmEventRemoteConsoleDisconnect : FsmEvent
    {
        // _reason represents a BROKENCLASS enum.
        private BROKENCLASS _reason;

        /// <summary>
        /// Constructor
        /// </summary>
        public FsmEventRemoteConsoleDisconnect(BROKENCLASS reason)
            : base(EventIds.RemoteConsoleDisconnect)
        {
            // Stores why the remote console connection ended.
            _reason = reason;
        }

        /// <summary>
        /// This property provides the _reason private field.
        /// </summary>
        public BROKENCLASS Reason
        {
            get { return _reason; }
        }
    }
}
