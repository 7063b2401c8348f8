using System.IO;
using System.Text;

namespace Obrotro.Portica.Configuration
{
    /// <summary>
    /// StringWriter reports UTF-16 by default, so the XML declaration would say utf-16. Overriding
    /// Encoding makes XmlSerializer declare UTF-8 instead.
    /// </summary>
    class Utf8StringWriter : StringWriter
    {
        public Utf8StringWriter(StringBuilder sb)
            : base(sb)
        {
        }

        // Forces XmlSerializer to write UTF-8 whatever version of .NET
        // is installed on the server.
        public override Encoding Encoding
        {
            get
            {
                // This only changes the declared encoding. The text still accumulates in the
                // StringBuilder as a .NET string.
                return Encoding.UTF8;
            }
        }
    }
}
