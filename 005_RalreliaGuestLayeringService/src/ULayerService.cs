using System.ServiceProcess;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Ralrelia.Guest.LayeringService.Installers;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.LayeringService.Services;

namespace Ralrelia.Guest.LayeringService
{
    /// <summary>
    /// The Windows service ULayer: its container serves the remote layering service, and
    /// ServiceLifecycleManager starts and stops the rest.
    /// </summary>
    public class ULayerService : ServiceBase
    {
        private readonly IWindsorContainer _container;

        public ULayerService(IWindsorContainer container)
        {
            _container = container;
            ServiceName = SessionEventRegistrar.ServiceName;
            _container.Install(new LayerServiceInstaller(), new RemoteLayeringServiceInstaller(), new HandlerInstaller());
            _container.Register(Component.For<IServiceLifecycleManager>().ImplementedBy<ServiceLifecycleManager>().LifestyleSingleton());
        }

        protected override void OnStart(string[] args)
        {
            _container.Resolve<IServiceLifecycleManager>().Start();
        }

        protected override void OnStop()
        {
            _container.Resolve<IServiceLifecycleManager>().Stop().Wait();
        }
    }
}
