using System;
using Microsoft.Win32;
using Xunit;

namespace upl_support.Tests
{
    /// <summary>
    /// Runs the service's start and stop as mono-service does, on Mono's registry in the scratch
    /// folder that build.sh sets through MONO_REGISTRY_PATH.
    /// </summary>
    public class UplSupportTests : IDisposable
    {
        const string Services = @"SYSTEM\CurrentControlSet\Services\";
        const string Unikcdrv = Services + "unikcdrv";
        const string ULayerService = Services + "ULayer";
        const string Policy = @"SOFTWARE\Policies\Obrotro\UserPersonalizationLayerConfig";
        const string Ulayer = @"SOFTWARE\Ralrelia\ULayer";

        class Service : UplSupport
        {
            /// <summary>
            /// OnStart and OnStop are protected, so this subclass exposes them the way mono-service
            /// drives them.
            /// </summary>
            public void Start() => OnStart(new string[0]);
            public void Stop() => OnStop();
        }

        readonly Service _service = new Service();

        public UplSupportTests()
        {
            // The trees the service reads and writes are wiped, so each test, built anew by xUnit,
            // starts empty.
            foreach (var name in new[] { @"SOFTWARE\Obrotro", @"SOFTWARE\Policies\Obrotro", @"SOFTWARE\Ralrelia", "SYSTEM" })
            {
                Registry.LocalMachine.DeleteSubKeyTree(name, false);
            }
            // Only the ULayer service key is recreated. Start writes ElasticLayersEnabled into it.
            Registry.LocalMachine.CreateSubKey(ULayerService).Dispose();
        }

        public void Dispose() => _service.Dispose();

        static void Set(string key, string name, object value, RegistryValueKind kind = RegistryValueKind.String)
        {
            using (var k = Registry.LocalMachine.CreateSubKey(key))
            {
                k.SetValue(name, value, kind);
            }
        }

        static object Value(string key, string name)
        {
            using (var k = Registry.LocalMachine.OpenSubKey(key))
            {
                // This returns null when the key is missing, rather than throwing.
                return k?.GetValue(name);
            }
        }

        /// <summary>
        /// A path containing %USERNAME% is copied as CustomUserLayerPath, and a plain path as
        /// RepositoryPath. The other value stays absent.
        /// </summary>
        [Theory]
        [InlineData(@"\\srv\layers\%USERNAME%", "CustomUserLayerPath", "RepositoryPath")]
        [InlineData(@"\\srv\layers", "RepositoryPath", "CustomUserLayerPath")]
        public void UplModeStartRegistersDriverAndDependenciesAndCopiesThePolicy(string path, string written, string notWritten)
        {
            // The existing rpcss dependency is kept and Uniservice is appended. wsearch has none
            // beforehand and gets only Uniservice.
            Set(Services + "dosvc", "DependOnService", new[] { "rpcss" }, RegistryValueKind.MultiString);
            Set(Policy, "RepositoryPath", path);
            // The policy's UserLayerSizeInGb is copied under the name DefaultUserLayerSizeInGb.
            Set(Policy, "UserLayerSizeInGb", 20, RegistryValueKind.DWord);
            Set(Policy, "AlternateElasticLayerRepositoryPath", @"\\srv\elastic");

            _service.Start();

            Assert.Equal(1, Value(Unikcdrv, "ElasticLayerMode"));
            Assert.Equal(1, Value(Unikcdrv, "UserPersistenceEnabled"));
            Assert.Equal(3, Value(Unikcdrv + @"\MachineConfig", "State"));
            Assert.Equal(new[] { "rpcss", "Uniservice" }, Value(Services + "dosvc", "DependOnService"));
            Assert.Equal(new[] { "Uniservice" }, Value(Services + "wsearch", "DependOnService"));
            Assert.Equal(path, Value(Ulayer, written));
            Assert.Null(Value(Ulayer, notWritten));
            Assert.Equal(20, Value(Ulayer, "DefaultUserLayerSizeInGb"));
            Assert.Equal(@"\\srv\elastic", Value(Ulayer, "AlternateElasticLayerRepositoryPath"));
            Assert.Equal(1, Value(ULayerService, "ElasticLayersEnabled"));
        }

        [Fact]
        public void WithoutRepositoryPathStartCopiesNothingAndStopTurnsElasticLayersBackOn()
        {
            Set(Policy, "UserLayerSizeInGb", 20, RegistryValueKind.DWord);

            _service.Start();
            // Without RepositoryPath, the ULayer software key is never created.
            // ElasticLayersEnabled stays 0 until Stop sets it to 1.
            Assert.Null(Registry.LocalMachine.OpenSubKey(Ulayer));
            Assert.Equal(0, Value(ULayerService, "ElasticLayersEnabled"));

            _service.Stop();
            Assert.Equal(1, Value(ULayerService, "ElasticLayersEnabled"));
        }

        [Fact]
        public void ElasticLayeringOnlyModeWritesItsOwnDriverValuesAndNoDependencies()
        {
            Set(@"SOFTWARE\Obrotro\AppLayering\UserPersonalizationLayer", "Mode", "elasticlayeringonly");

            _service.Start();

            // This mode writes 6 and 0 where UPL mode writes 1 and 1, and it adds no wsearch
            // dependency.
            Assert.Equal(6, Value(Unikcdrv, "ElasticLayerMode"));
            Assert.Equal(0, Value(Unikcdrv, "UserPersistenceEnabled"));
            Assert.Null(Value(Services + "wsearch", "DependOnService"));
        }

        [Fact]
        public void UnknownModeStopsBeforeAnyRegistration()
        {
            Set(@"SOFTWARE\Obrotro\AppLayering\UserPersonalizationLayer", "Mode", "Roaming");
            Set(Policy, "RepositoryPath", @"\\srv\layers");

            // An unknown mode writes neither the driver key nor the policy copy, even with
            // RepositoryPath set.
            _service.Start();

            Assert.Null(Registry.LocalMachine.OpenSubKey(Unikcdrv));
            Assert.Null(Registry.LocalMachine.OpenSubKey(Ulayer));
        }
    }
}
