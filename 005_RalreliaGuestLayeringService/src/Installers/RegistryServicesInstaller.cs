/*
 * Registers the registry root as a singleton and a hive connector. Beforehand it ensures the typed
 * factory facility and a dictionary sub-resolver are in place for components that need them.
 */
using log4net;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Uni.Core.Adapters.ioc.Castle.Resolvers;
using Uni.Core.Base;
using Uni.Core.Base.Interfaces;
using Uni.Core.Interfaces;
using Ralrelia.Guest.LayeringService.RegistryServices;
using Uni.Core.Services.Win32Registry;

namespace Ralrelia.Guest.LayeringService.Installers
{
    public class RegistryServicesInstaller : IWindsorInstaller
    {
        [ExcludeFromCodeCoverage]
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Windsor throws when the same facility type is added twice, so presence is checked
            // first. Under LayerServiceInstaller the facility already exists and this branch is
            // skipped.
            if (! container.Kernel.GetFacilities().OfType<TypedFactoryFacility>().Any())
            {
                container.AddFacility<TypedFactoryFacility>();
            }

            container.Kernel.Resolver.AddSubResolver(new DictionaryResolver(container.Kernel));
            container.Register(
                Component.For<IRegistryRoot>().ImplementedBy<RegistryRoot>().LifeStyle.Singleton,
                Component.For<IHiveConnector>().ImplementedBy<HiveConnector>());
        }
    }
}
