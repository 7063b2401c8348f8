using Ralrelia.Guest.Core.Utilities;
using Xunit;

namespace Ralrelia.Guest.Core.Tests
{
    public class UncPathTests
    {
        [Theory]
        [InlineData(@"\\server\share\", @"\ralrelia\layers\app\packageapprules", "package_app_rules_1_2", @"\\server\share\ralrelia\layers\app\packageapprules\package_app_rules_1_2")]
        public void PartsAreJoinedBySingleBackslashes(string root, string folder, string name, string expected)
        {
            Assert.Equal(expected, UncPath.Combine(root, folder, name));
        }
    }
}
