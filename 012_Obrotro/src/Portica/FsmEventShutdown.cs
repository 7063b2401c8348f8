using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    /// <summary>
    /// This internal class is an event derived from FsmWaitableEvent.
    /// It's discriminent is EventIds.Shutdown
    /// </summary>
    internal class FsmEventShutdown : FsmWaitableEvent
    {
        /// <summary>
        /// No member exposes this flag, so handlers cannot read it.
        /// </summary>
        private bool _reboot;

        /// <summary>
        /// Constructor
        /// </summary>
        public FsmEventShutdown(bool reboot)
            : base(EventIds.Shutdown)
        {
            _reboot = reboot;
        }
    }
}
