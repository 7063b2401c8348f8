using System;
using System.IO;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Microsoft.Win32;
using Ralrelia.Guest.Core;
using Ralrelia.Guest.LayeringService.Installers;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.LayeringService.Services;
using Xunit;

namespace ULayer.Tests
{
    /// <summary>
    /// The machine associations of MachineAssociations.json in the repository folder that the
    /// registry names, read as the service's data source installer registers them.
    /// </summary>
    [Collection("Registry")]
    public class GuestMachineAssociationServiceTests : IDisposable
    {
        private readonly string _repository = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        private readonly WindsorContainer _container = new WindsorContainer();

        public GuestMachineAssociationServiceTests()
        {
            using (var software = Registry.LocalMachine.CreateSubKey(GuestConstants.SoftwareRegistryKeyPath))
            {
                software.SetValue("RepositoryPath", _repository);
            }

            _container.Install(new DataSourceInstaller());
            _container.Register(ServiceParts.SettingsAndFiles());
            _container.Register(
                Component.For<IGuestMachineAssociationService>().ImplementedBy<GuestMachineAssociationService>());
        }

        public void Dispose()
        {
            _container.Dispose();
            Directory.Delete(_repository, true);
        }

        [Fact]
        public void AMachineGetsTheSidsWhoseWildcardsMatchItsWholeName()
        {
            // An empty wildcard never matches, since no assertion returns S-1-5-21-7-3003.
            File.WriteAllText(Path.Combine(_repository, "MachineAssociations.json"), @"{'MachineAssociations': [
                {'Sid': 'S-1-5-21-7-3001', 'NameWildcard': 'WS-*'},
                {'Sid': 'S-1-5-21-7-3002', 'NameWildcard': '*-LAB'},
                {'Sid': 'S-1-5-21-7-3003', 'NameWildcard': ''}]}".Replace('\'', '"'));
            var associations = _container.Resolve<IGuestMachineAssociationService>();

            // Matching ignores case: ws-0042 matches WS-*.
            Assert.Equal(new[] { "S-1-5-21-7-3001" }, associations.GetMatchingSidsFor("ws-0042"));
            Assert.Equal(new[] { "S-1-5-21-7-3001", "S-1-5-21-7-3002" }, associations.GetMatchingSidsFor("WS-LAB"));
            // The wildcard must cover the whole name. WS-* does not match SRV-WS-1 in its middle.
            Assert.Empty(associations.GetMatchingSidsFor("SRV-WS-1"));
        }
    }
}
