/*
 * Hosts RemoteLayeringService as a WCF service on the endpoint passed to this Install override.
 * Every call to it passes through WcfRequestInterceptor.
 */
using Castle.MicroKernel.Registration;
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;
using System.ServiceModel.Description;
using Castle.Facilities.WcfIntegration;
using Castle.Windsor;
using Ralrelia.Guest.Core.Installers;
using Ralrelia.Guest.Core.Remote.Interfaces;
using Ralrelia.Guest.LayeringService.Interceptors;
using Ralrelia.Guest.LayeringService.Remote.Services;

namespace Ralrelia.Guest.LayeringService.Installers
{
    [ExcludeFromCodeCoverage]
    public class RemoteLayeringServiceInstaller : RemoteLayeringBaseInstaller
    {
        protected override void Install(IWindsorContainer container, ServiceEndpoint endpoint)
        {
            // WcfRequestInterceptor is registered as its own component because Interceptors<T>
            // resolves the interceptor from the container. Without that registration, creating the
            // service would fail.
            container.Register(
                Component.For<WcfRequestInterceptor>(),
                Component.For<IRemoteLayeringService>().ImplementedBy<RemoteLayeringService>()
                    .Interceptors<WcfRequestInterceptor>()
                    .AsWcfService(new DefaultServiceModel(WcfEndpoint.FromEndpoint(endpoint)))
            );

        }
    }
}
