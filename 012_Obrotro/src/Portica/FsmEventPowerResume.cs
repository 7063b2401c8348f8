using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    /// <summary>
    /// This internal class is an event derived from FsmWaitableEvent.
    /// It's discriminent is EventIds.PowerResume.
    /// </summary>
    internal class FsmEventPowerResume : FsmWaitableEvent
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public FsmEventPowerResume()
            : base(EventIds.PowerResume)
        {
        }
    }
}
