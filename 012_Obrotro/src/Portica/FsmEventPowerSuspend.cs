using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    /// <summary>
    /// This internal class is an event derived from FsmWaitableEvent.
    /// It's discriminent is EventIds.PowerSuspend.
    /// </summary>
    internal class FsmEventPowerSuspend : FsmWaitableEvent
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public FsmEventPowerSuspend()
            : base(EventIds.PowerSuspend)
        {
        }
    }
}
