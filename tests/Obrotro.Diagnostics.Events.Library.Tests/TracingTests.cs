using System.Collections.Generic;
using System.Text;
using Obrotro.Diagnostics.Events.Library;
using Xunit;

namespace Obrotro.Diagnostics.Events.Library.Tests
{
    public class TracingTests
    {
        [Fact]
        public void ToXmlEscapesValuesAndTraceXmlBlobSplitsLongBlobsIntoNumberedChunks()
        {
            // Angle brackets in values are escaped, and a null value is written as <null/>.
            var xml = Tracing.ToXml("1", 5, null, null, "N.C.M", new[] { "a", "b" }, new[] { "T", "U" }, new[] { "<x>", null });
            Assert.Equal("<e><v>1</v><i>5</i><p>N.C.M</p><a><n>a</n><t>T</t><d>&lt;x&gt;</d></a><a><n>b</n><t>U</t><d><null/></d></a></e>", xml.ToString());

            var lines = new List<string>();
            Tracing.TraceXmlBlob(lines.Add, new StringBuilder(new string('x', 20000)));
            Assert.Equal(3, lines.Count);
            // The third line is numbered 2 of 3 and holds the 3730 characters left after the first
            // two chunks.
            Assert.Matches(@"^\{cde107c4-5480-4b2f-86b7-159879465bf3\}-\d+-2-3--x{3730}$", lines[2]);
        }
    }
}
