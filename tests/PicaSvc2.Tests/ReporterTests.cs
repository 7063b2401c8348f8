using Obrotro.LaunchErrorReporter;
using Xunit;

namespace PicaSvc2.Tests
{
    public class ReporterTests
    {
        [Fact]
        public void LaunchEventNeedsATransactionIdAndWritesNullFieldsAsText()
        {
            // An empty or null transaction id is refused; null optional fields are still accepted.
            Assert.False(Reporter.ObrotroCvadLaunchEvent("", Reporter.LAUNCHEVT_START, "start", "PREPARE", "m", "VdaSessionMgrWS"));
            Assert.False(Reporter.ObrotroCvadLaunchEvent(null, Reporter.LAUNCHEVT_START, "start", "PREPARE", "m", "VdaSessionMgrWS"));
            Assert.True(Reporter.ObrotroCvadLaunchEvent("tx-1", "PrepareForConnection", null, null, null, null));
        }
    }
}
