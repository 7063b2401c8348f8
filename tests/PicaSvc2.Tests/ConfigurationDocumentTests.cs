using Obrotro.Portica.Configuration;
using Xunit;

namespace PicaSvc2.Tests
{
    public class ConfigurationDocumentTests
    {
        [Fact]
        public void MergeKeepsSectionsReplacesValuesAndAddsNewOnes()
        {
            var current = new ConfigurationDocument();
            current.Set("/System/PCMChannels", 2u);
            current.Set("/System/SendSilence", false);
            current.Set("/Session/Username", "alice");

            var update = new ConfigurationDocument();
            update.Set("System/PCMChannels", 1u);
            update.Set("/Client/IsSeamless", true);
            current.Merge(update);

            Assert.Equal("1", current.GetValue("/System/PCMChannels"));
            Assert.Equal("false", current.GetValue("/System/SendSilence"));
            Assert.Equal("alice", current.GetValue("/Session/Username"));
            Assert.Equal("true", current.GetValue("/Client/IsSeamless"));
            Assert.Null(current.GetValue("/Client/Name"));
            Assert.Equal(
                "<Config xmlns=\"Portica.xsd\"><System><PCMChannels>1</PCMChannels><SendSilence>false</SendSilence></System>" +
                "<Session><Username>alice</Username></Session><Client><IsSeamless>true</IsSeamless></Client></Config>",
                current.CreateXml("Config", "Portica.xsd"));
        }
    }
}
