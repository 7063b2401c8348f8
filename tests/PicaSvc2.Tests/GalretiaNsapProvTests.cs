using Obrotro.GalretiaNsap;
using Xunit;

namespace PicaSvc2.Tests
{
    public class GalretiaNsapProvTests
    {
        [Fact]
        public void SessionValuesWithMissingOrOverlongTextAreWritten()
        {
            var nsap = new GalretiaNsapProv();
            Assert.True(nsap.NsapSetStringValue("Base Channel", 1, "userName", null, null));
            Assert.True(nsap.NsapSetStringValue("", 1, new string('k', 100), new string('v', 600), ""));
            Assert.True(nsap.NsapSetNumericValue(null, 1, "clientType", 81, null));
        }
    }
}
