/*
 * An immutable pair of a default compositing phase and a maximum compositing phase.
 */
using Uni.Core.Contract.GuestServices;

namespace Ralrelia.Guest.Core.Services
{
    public struct CompositingPhaseSettings
    {
        public CompositingPhaseSettings(CompositingPhase defaultPhase,CompositingPhase maxPhase)
        {
            DefaultPhase = defaultPhase;
            MaxPhase = maxPhase;
        }

        public CompositingPhase DefaultPhase { get; }
        public CompositingPhase MaxPhase { get; }
    }
}
