using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Obrotro.Portica;
using Obrotro.Portica.Base;
using Obrotro.Portica.Configuration;
using Xunit;

namespace PicaSvc2.Tests
{
    public class ConfigurationManagerTests
    {
        /// <summary>
        /// A fresh manager rather than the singleton, so one test's updates are not seen by
        /// another.
        /// </summary>
        private static ConfigurationManager Initialized()
        {
            var manager = new ConfigurationManager();
            Assert.True(manager.Initialize());
            return manager;
        }

        [Fact]
        public void InitializesFromTheEmbeddedSchemaAndDefaults()
        {
            var manager = Initialized();
            uint samples = 0;
            bool governor = false;
            var wallpaper = PolicyState.enabled;
            Assert.Equal(Status.Success, manager.GetNumberValue(ConfigSystem.PCMSamplesPerSec, ref samples));
            Assert.Equal(Status.Success, manager.GetBoolValue(ConfigSystem.EnablePCMGovernor, ref governor));
            Assert.Equal(Status.Success, manager.GetPolicyState(ConfigSystem.TurnOffWallpaper, ref wallpaper));
            Assert.Equal(44100u, samples);
            Assert.True(governor);
            Assert.Equal(PolicyState.notconfigured, wallpaper);
            // -1 while no on-disk configuration sets the log level.
            Assert.Equal(-1, manager.OnDiskLogFileLevel);
        }

        [Fact]
        public void SessionValuesAreUpdatedAndReadBack()
        {
            var manager = Initialized();
            var doc = new ConfigurationDocument();
            doc.Set(ConfigClient.HorizontalResolution, 1920u);
            doc.Set(ConfigClient.IsSeamless, true);
            doc.Set(ConfigSession.Username, "alice");
            // Update takes the XML with root Config in the Portica.xsd namespace, as CreateXml
            // builds it.
            manager.Update(doc.CreateXml("Config", "Portica.xsd"));

            uint width = 0;
            bool seamless = false;
            string user = null;
            Assert.Equal(Status.Success, manager.GetNumberValue(ConfigClient.HorizontalResolution, ref width));
            Assert.Equal(Status.Success, manager.GetBoolValue(ConfigClient.IsSeamless, ref seamless));
            Assert.Equal(Status.Success, manager.GetStringValue(ConfigSession.Username, ref user));
            Assert.Equal(1920u, width);
            Assert.True(seamless);
            Assert.Equal("alice", user);
            // A string value read as a number gives IncorrectType and is not converted.
            Assert.Equal(Status.IncorrectType, manager.GetNumberValue(ConfigSession.Username, ref width));
        }

        [Fact]
        public void OnDiskOverrideIsMergedOverTheDefaults()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The manager finds PorticaConfig.xml through PorticaConfigPath under HKLM, given here
            // with a trailing separator; writing HKLM needs administrator rights.
            File.WriteAllText(Path.Combine(dir, "PorticaConfig.xml"),
                "<Config xmlns='Portica.xsd'><Portica><LogFile><LogLevel>3</LogLevel></LogFile></Portica>" +
                "<System><CgpPortNumber>2599</CgpPortNumber></System></Config>");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Obrotro\Portica"))
            {
                key.SetValue("PorticaConfigPath", dir + Path.DirectorySeparatorChar);
            }
            try
            {
                var manager = Initialized();
                uint port = 0, channels = 0;
                Assert.Equal(Status.Success, manager.GetNumberValue(ConfigSystem.CgpPortNumber, ref port));
                Assert.Equal(Status.Success, manager.GetNumberValue(ConfigSystem.PCMChannels, ref channels));
                Assert.Equal(2599u, port);
                // PCMChannels is not in the file and keeps its default of 2, so the file is merged
                // over the defaults, not put in their place.
                Assert.Equal(2u, channels);
                Assert.Equal(3, manager.OnDiskLogFileLevel);
                // The file sets no trace level, so this stays -1.
                Assert.Equal(-1, manager.OnDiskTraceLevel);
                // The default configuration comes back with the on-disk value merged in: 2599 next
                // to the default timeout of 180.
                Assert.Contains("<CgpPortNumber>2599</CgpPortNumber><CgpTimeout>180</CgpTimeout>", manager.GetDefaultConfiguration());
            }
            finally
            {
                // Removed even when an assertion fails, otherwise later Initialize calls would
                // pick up the override.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Portica", true))
                {
                    key.DeleteValue("PorticaConfigPath");
                }
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// A schema-invalid value, truncated XML and an empty string each throw, and PCMChannels
        /// keeps its default of 2.
        /// </summary>
        [Theory]
        [InlineData("<Config xmlns='Portica.xsd'><System><PCMChannels>two</PCMChannels></System></Config>", ConfigurationException.ReasonEnum.SchemaValidationFailed)]
        [InlineData("<Config xmlns='Portica.xsd'><System>", ConfigurationException.ReasonEnum.XmlNotWellFormed)]
        [InlineData("", ConfigurationException.ReasonEnum.XmlNotWellFormed)]
        public void RefusedUpdateLeavesTheConfigurationAsItWas(string update, ConfigurationException.ReasonEnum reason)
        {
            var manager = Initialized();
            var e = Assert.Throws<ConfigurationException>(() => manager.Update(update));
            Assert.Equal(reason, e.Reason);
            uint channels = 0;
            manager.GetNumberValue(ConfigSystem.PCMChannels, ref channels);
            Assert.Equal(2u, channels);
        }

        [Fact]
        public void PicaConfigAnswersGetRequests()
        {
            // PicaConfig reads the singleton manager, so that manager is initialized first.
            Assert.True(Singleton<ConfigurationManager>.Instance.Initialize());
            var config = new PicaConfig();
            uint timeout;
            config.GetNumberValue(ConfigSystem.CgpTimeout, out timeout);
            Assert.Equal(180u, timeout);
            string missing;
            var e = Assert.Throws<COMException>(() => config.GetStringValue("/System/NoSuchValue", out missing));
            // An unknown value name raises a COMException with E_INVALIDARG.
            Assert.Equal(unchecked((int)0x80070057), e.ErrorCode);
        }
    }
}
