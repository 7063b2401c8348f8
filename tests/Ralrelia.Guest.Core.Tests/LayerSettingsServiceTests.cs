using Microsoft.Win32;
using Ralrelia.Guest.Core.LayerSettings;
using Ralrelia.Guest.Core.Services;
using Xunit;

namespace Ralrelia.Guest.Core.Tests
{
    public class LayerSettingsServiceTests
    {
        [Fact]
        public void SettingsAreReadFromTheirKeysAndWrittenBack()
        {
            using (var root = new ScratchRegistryRoot())
            {
                var machine = root.LocalMachine;
                using (var software = machine.CreateSubKey(GuestConstants.SoftwareRegistryKeyPath))
                using (var service = machine.CreateSubKey(GuestConstants.ServiceRegistryKeyPath))
                using (var studio = machine.CreateSubKey(GuestConstants.ObrotroStudioPoliciesSettingsPath))
                {
                    software.SetValue("RepositoryPath", @"\\server\repository");
                    software.SetValue("AlternateElasticLayerRepositoryPath", @"\\server\layers");
                    // Integers 0 read as false for both flags below.
                    software.SetValue("EnableExtendedDiags", 0);
                    service.SetValue("ElasticLayersEnabled", 0);
                    // Kept unexpanded, as the assertion below checks.
                    studio.SetValue("RepositoryPath", @"\\server\%USERNAME%");
                    studio.SetValue("UserExclusions", new[] { @"\Users\Public" }, RegistryValueKind.MultiString);
                }
                var settings = new LayerSettingsService(root);

                Assert.Equal(@"\\server\repository", settings.LayerRepositoryPath);
                // Both repository paths come from the same RepositoryPath value.
                Assert.Equal(@"\\server\repository", settings.JsonDataRepositoryPath);
                Assert.Equal(@"\\server\layers", settings.ElasticLayerRepositoryPath);
                Assert.Equal(@"\\server\%USERNAME%", settings.LayerRepositoryPathFromStudio);
                Assert.Equal(new[] { @"\Users\Public" }, settings.UserExclusions);
                Assert.False(settings.CollectExtendedDiags);
                Assert.False(settings.ElasticLayersEnabled);

                // Deleting the value on the same service object shows it rereads the key on every
                // access and falls back to RepositoryPath.
                machine.OpenSubKey(GuestConstants.SoftwareRegistryKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree).DeleteValue("AlternateElasticLayerRepositoryPath", true);
                Assert.Equal(@"\\server\repository", settings.ElasticLayerRepositoryPath);

                settings.DomainLogon = (int)DomainLogon.LogonStartedPhase2;
                settings.ExtraUserFontsFound = 3;
                settings.SetClearedVolumesState(true);
                // The enum is stored as its integer, 2.
                Assert.Equal(2, machine.OpenSubKey(GuestConstants.ServiceRegistryKeyPath, RegistryKeyPermissionCheck.ReadSubTree).GetValue("DomainLogon"));
                Assert.Equal(3, settings.ExtraUserFontsFound);
                Assert.True(settings.HaveVolumesBeenCleared());
                // The cleared state lands under the volatile key as 1.
                Assert.Equal(1, machine.OpenSubKey(GuestConstants.VolatileSettingsRegistryKeyPath, RegistryKeyPermissionCheck.ReadSubTree).GetValue("ClearedVolumes"));
            }
        }
    }
}
