using Castle.MicroKernel.Registration;
using Ralrelia.Guest.Core.Services;
using Uni.Core.Interfaces;
using Uni.Core.Services;
using Uni.Core.Services.Win32Registry;

namespace ULayer.Tests
{
    /// <summary>
    /// What the tests' containers share with the service's.
    /// </summary>
    internal static class ServiceParts
    {
        /// <summary>
        /// The layer settings, on Mono's registry (MONO_REGISTRY_PATH), and the files and JSON
        /// they lead to.
        /// </summary>
        public static IRegistration[] SettingsAndFiles() => new IRegistration[]
        {
            Component.For<IRegistryRoot>().ImplementedBy<RegistryRoot>(),
            Component.For<ILayerSettingsService>().ImplementedBy<LayerSettingsService>(),
            Component.For<IFileService>().ImplementedBy<FileService>(),
            Component.For<IJsonConverter>().ImplementedBy<JsonConverter>(),
        };
    }
}
