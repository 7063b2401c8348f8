using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Ralrelia.Guest.Core.Registry
{
    /// <summary>
    /// Registers the registry root opened with backup and restore semantics; its native calls come
    /// from the GuestCoreInstaller's INativeMethods.
    /// </summary>
    public class RegistryInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For<IBackupRegistryRoot>().ImplementedBy<BackupRegistryRoot>());
        }
    }
}
