using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    /// <summary>
    /// This internal class is an event derived from FsmWaitableEvent.
    /// It's discriminent is EventIds.SwitchDisplayToLocal (=77).
    /// </summary>
    internal class FsmEventSwitchDisplayToLocal : FsmWaitableEvent
    {
        // _timeout is the duration of execution.
        private int _timeout;

        /// <summary>
        /// Constructor
        /// </summary>
        public FsmEventSwitchDisplayToLocal(int timeout)
            : base(EventIds.SwitchDisplayToLocal)
        {
            // The unit of the timeout is not fixed by this class; it is carried as given.
            _timeout = timeout;
        }

        /// <summary>
        /// This property provides the _timeout private field.
        /// </summary>
        public int Timeout
        {
            get { return _timeout; }
        }
    }
}
