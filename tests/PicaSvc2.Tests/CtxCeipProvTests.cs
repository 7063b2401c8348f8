using Obrotro.GalretiaCeip;
using Xunit;

namespace PicaSvc2.Tests
{
    public class CtxCeipProvTests
    {
        [Fact]
        public void UsageValuesWithMissingTextAreWritten()
        {
            var ceip = new CtxCeipProv();
            Assert.True(ceip.CeipSetStringValue("ClientVersion", "", "key", null, CEIP_GROUPING.CEIP_GROUP_UNDEFINED, 0));
            Assert.True(ceip.CeipSetNumericValue("HDX Hostcore", "WS", null, 42, CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE, 81));
            Assert.True(ceip.CeipSetEvent("HDX Hostcore", null, "Connect", CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE, 81));
        }
    }
}
