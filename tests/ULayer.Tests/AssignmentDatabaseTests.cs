using System;
using System.IO;
using System.Linq;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.Resolvers.SpecializedResolvers;
using Castle.Windsor;
using Microsoft.Win32;
using Ralrelia.Guest.Core;
using Ralrelia.Guest.Core.Installers;
using Ralrelia.Guest.LayeringService.Installers;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.LayeringService.Services;
using Ralrelia.Guest.LayeringService.Services.Assignments.Interfaces;
using Ralrelia.Guest.LayeringService.Services.Assignments.Layers;
using Ralrelia.Guest.LayeringService.Services.Assignments.Shares;
using Uni.Core.Adapters.ioc.Castle.Facilities;
using Uni.Core.Contract.GuestServices;
using Xunit;

namespace ULayer.Tests
{
    /// <summary>
    /// The assignment database as the service's installers register it, on JSON files in a
    /// repository folder and the policy key of Mono's registry (MONO_REGISTRY_PATH).
    /// </summary>
    [Collection("Registry")]
    public class AssignmentDatabaseTests : IDisposable
    {
        private const string UserSid = "S-1-5-21-7-1001";
        private const string GroupSid = "S-1-5-21-7-513";
        private const string MachineGroupSid = "S-1-5-21-7-2001";
        private const string EveryoneSid = "S-1-1-0";

        /// <summary>
        /// xUnit makes an instance per test, so each test gets its own repository folder.
        /// </summary>
        private readonly string _repository = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        private readonly IWindowsId _user = new FakeWindowsId(@"DOM\jdoe", UserSid, null, GroupSid, EveryoneSid);
        private readonly WindsorContainer _container = new WindsorContainer();

        public AssignmentDatabaseTests()
        {
            // Clears values other tests left. The Registry collection keeps tests that share
            // Mono's registry from running in parallel.
            Registry.LocalMachine.DeleteSubKeyTree(GuestConstants.SoftwareRegistryKeyPath, false);
            using (var software = Registry.LocalMachine.CreateSubKey(GuestConstants.SoftwareRegistryKeyPath))
            {
                software.SetValue("RepositoryPath", _repository);
                software.SetValue("AssignmentFile", "Assignments.json");
                software.SetValue("MaxCompositingPhase", "MaxValue");
            }
            using (var service = Registry.LocalMachine.CreateSubKey(GuestConstants.ServiceRegistryKeyPath))
            {
                // With this at 0, the package ids of the packages key are used: layer 50 below
                // comes only from there.
                service.SetValue("ObrotroPolicyElasticLayerAssignmentDisabled", 0);
            }

            // Lets Windsor inject collections of every registered implementation.
            _container.Kernel.Resolver.AddSubResolver(new CollectionResolver(_container.Kernel));
            _container.AddFacility<ContextFacility>();
            _container.Install(new GuestCoreInstaller(), new DataSourceInstaller(), new AssignmentsInstaller());
            _container.Register(ServiceParts.SettingsAndFiles());
            _container.Register(
                Component.For<IUserInfoService>().ImplementedBy<UserInfoService>(),
                Component.For<IMachineIdentityService>().Instance(new FixedMachineIdentity
                {
                    ImageInfo = { OsLayerId = 5 },
                    MachineGroupSids = new[] { MachineGroupSid }
                }));
        }

        public void Dispose()
        {
            _container.Dispose();
            Directory.Delete(_repository, true);
        }

        /// <summary>
        /// Single quotes become double quotes so JSON fits in verbatim strings. No value can
        /// therefore contain an apostrophe.
        /// </summary>
        private void Write(string file, string json) => File.WriteAllText(Path.Combine(_repository, file), json.Replace('\'', '"'));

        /// <summary>
        /// Each layer is formatted as id#revision.
        /// </summary>
        private string[] LayersOfUser() => _container.Resolve<IAssignmentDatabase<ElasticLayer>>().GetItemsAssignedTo(_user).Select(l => l.Id.ToString()).ToArray();

        [Fact]
        public void TheUsersLayersAreFilteredAndInPriorityOrder()
        {
            Write("Layers.json", @"{'LayerInfos': [
                {'Id': 10, 'Name': 'Office', 'OsLayerId': 5, 'RevisionInfos': [{'Revision': 1}, {'Revision': 2}]},
                {'Id': 20, 'Name': 'Other OS', 'OsLayerId': 6, 'RevisionInfos': [{'Revision': 1}]},
                {'Id': 30, 'Name': 'On demand', 'CompositingPhase': 'MaxValue', 'RevisionInfos': [{'Revision': 1}]},
                {'Id': 50, 'Name': 'Policy', 'RevisionInfos': [{'Revision': 1}]},
                {'Id': 60, 'Name': 'Machine', 'OsLayerId': 5, 'RevisionInfos': [{'Revision': 3}]}]}");
            Write("Assignments.json", $@"[
                {{'Sid': '{UserSid}', 'LayerAssignments': [{{'LayerId': 10, 'RevisionNumber': 1}}]}},
                {{'Sid': '{GroupSid}', 'LayerAssignments': [{{'LayerId': 10, 'RevisionNumber': 2}}, {{'LayerId': 20, 'RevisionNumber': 1}},
                    {{'LayerId': 30, 'RevisionNumber': 1}}, {{'LayerId': 40, 'RevisionNumber': 1}}]}},
                {{'Sid': '{MachineGroupSid}', 'LayerAssignments': [{{'LayerId': 60, 'RevisionNumber': 3}}]}}]");
            using (var packages = Registry.LocalMachine.CreateSubKey(GuestConstants.PackagesRegistryKey))
            {
                // "50.1" is layer 50, revision 1. The entry that does not parse is skipped.
                packages.SetValue("PackageIds", new[] { "50.1", "not a package" });
            }

            // The user's own assignment first, then by id; the other OS's layer, the on-demand
            // layer, the missing layer 40 and the group's second revision of layer 10 are dropped.
            Assert.Equal(new[] { "10#1", "60#3", "50#1" }, LayersOfUser());

            // While the filter is active only 30#1 comes back, although 60#3 is listed too.
            using (_container.Resolve<IElasticLayerOnDemandFilter>().Activate(new[] { new ElasticLayerId(30, 1), new ElasticLayerId(60, 3) }))
            {
                Assert.Equal(new[] { "30#1" }, LayersOfUser());
            }
            // Disposing the filter restores the three layers.
            Assert.Equal(3, LayersOfUser().Length);
        }

        [Fact]
        public void TheUsersShareIsTheAssignedOneOfHighestPriorityWithTheDefaultShareLast()
        {
            Write("Shares.json", @"{'Shares': [
                {'Id': 1, 'Name': 'Low', 'Path': '\\\\fs\\low', 'Priority': 5},
                {'Id': 2, 'Name': 'High', 'Path': '\\\\fs\\high', 'Priority': 9},
                {'Id': 3, 'Name': 'Default', 'Path': '\\\\fs\\default', 'Priority': 20, 'IsDefault': true}]}");
            Write("ShareAssignments.json", $@"[
                {{'Sid': '{UserSid}', 'ShareId': 1}}, {{'Sid': '{GroupSid}', 'ShareId': 2}}, {{'Sid': '{GroupSid}', 'ShareId': 7}}]");

            var shares = _container.Resolve<IAssignmentDatabase<ShareInfo>>().GetItemsAssignedTo(_user).ToList();

            // Assigned shares come by descending priority, 9 then 5. Share 7 is not in Shares.json
            // and is dropped. The default share is last despite its priority of 20.
            Assert.Equal(new long[] { 2, 1, ShareDataSource.DefaultId }, shares.Select(s => s.Id));
            Assert.Equal(@"\\fs\default", shares.Last().Path);
        }

        [Fact]
        public void MissingFilesReadAsNoDataSoTheUserGetsNoLayerAndNoShare()
        {
            // Only the assignments file exists, so there is no Layers.json, no Shares.json and no
            // share assignments.
            Write("Assignments.json", $"[{{'Sid': '{UserSid}', 'LayerAssignments': [{{'LayerId': 10, 'RevisionNumber': 1}}]}}]");

            Assert.Empty(LayersOfUser());
            Assert.Empty(_container.Resolve<IAssignmentDatabase<ShareInfo>>().GetItemsAssignedTo(_user));
        }
    }
}
