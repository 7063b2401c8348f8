using Obrotro.Portica;
using Obrotro.Portica.ICA;
using Xunit;

namespace PicaSvc2.Tests
{
    public class AcrTests
    {
        [Fact]
        public void AClientWithoutACookieIsNoValidReconnectBeforeOneIsSetUp()
        {
            var cookie = new ACRCOOKIE();
            // A zeroed cookie is refused while no cookie has been set up.
            Assert.False(new Acr().CheckIfValidConnection(ref cookie));
        }
    }
}
