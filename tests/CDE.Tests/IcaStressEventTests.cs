using CDE;
using Obrotro.Diagnostics.Events.Library;
using Xunit;

namespace CDE.Tests
{
    public class IcaStressEventTests
    {
        [Fact]
        public void StressEventsFindTheirSubscriberCheckAndNeverThrowToTheCaller()
        {
            Assert.NotNull(Tracing.GetIsEnabledDelegate(CdeStress.Cdf));
            // Mono has neither the performance counter nor ETW: the event is dropped inside.
            IcaStressEvent.IcaConnect(3);
        }
    }
}
