using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using Obrotro.Portica.Configuration;
using Obrotro.Utils.Xml;
using Xunit;

namespace PicaSvc2.Tests
{
    public class SkipTypeValidatingReaderTests
    {
        // The embedded default configuration, with an unchecked extension ahead of the sections.
        private static string DefaultWithExtension()
        {
            using (var reader = new StreamReader(typeof(ConfigurationDocument).Assembly.GetManifestResourceStream("Obrotro.Portica.Xml.PorticaConfig.xml")))
            {
                return reader.ReadToEnd().Replace("<Portica>", "<Extensions><Any kind='1'><Deeper/></Any></Extensions><Portica>");
            }
        }

        private static XmlDocument Load(string xml)
        {
            var schema = XmlReader.Create(typeof(ConfigurationDocument).Assembly.GetManifestResourceStream("Obrotro.Portica.Xml.Portica.xsd"));
            var doc = new XmlDocument();
            using (var reader = new SkipTypeValidatingReader(new StringReader(xml), "ExtensionType", "Portica.xsd", schema))
            {
                doc.Load(reader);
            }
            return doc;
        }

        [Fact]
        public void ExtensionContentIsSkippedWhileTheRestIsValidatedAndTyped()
        {
            XPathNavigator nav = Load(DefaultWithExtension()).CreateNavigator();
            var ns = new XmlNamespaceManager(nav.NameTable);
            ns.AddNamespace("pica", "Portica.xsd");
            Assert.NotNull(nav.SelectSingleNode("//pica:Extensions/pica:Any/pica:Deeper", ns));
            XPathNavigator channels = nav.SelectSingleNode("//pica:System/pica:PCMChannels", ns);
            Assert.Equal(XmlTypeCode.UnsignedInt, channels.XmlType.TypeCode);
            Assert.Equal("PolicyState", nav.SelectSingleNode("//pica:System/pica:TurnOffWallpaper", ns).XmlType.Name);

            string broken = DefaultWithExtension().Replace("<PCMChannels>2<", "<PCMChannels>two<");
            Assert.Throws<XmlSchemaValidationException>(() => Load(broken));
        }
    }
}
