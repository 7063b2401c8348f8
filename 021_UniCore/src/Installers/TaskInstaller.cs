using System.Threading.Tasks;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Uni.Core.Adapters.ioc.Castle.Extensions;
using Uni.Core.Interfaces;
using Uni.Core.Services;

namespace Uni.Core.Installers
{
    /// <summary>
    /// Task and Task.Factory as services.
    /// </summary>
    public class TaskInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Task offers only static members, so ITaskUtil is bound to the type rather than to an
            // implementing class. With no lifestyle given, Windsor makes both singletons.
            container.Register(
                Component.For<ITaskUtil>().StaticallyImplementedBy(typeof(Task)),
                Component.For<ITaskFactory>().ImplementedBy<TaskFactoryService>());
        }
    }

    public class JsonInstaller : IWindsorInstaller
    {
        /// <summary>
        /// Registered without a lifestyle, so Windsor makes the factory a singleton.
        /// </summary>
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(Component.For<IJsonSerializerFactory>().ImplementedBy<JsonSerializerFactory>());
        }
    }
}
