/*
 * Client-side remote layering registrations. It ensures a TypedFactoryFacility exists, adds
 * Windows client credentials to the endpoint, and registers a WCF client proxy for
 * IRemoteLayeringService. The proxy passes through ResultBaseInterceptor, and a typed factory
 * creates it.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Description;

using Castle.Facilities.TypedFactory;
using Castle.Facilities.WcfIntegration;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

using Uni.Core.Contract.Results;

using Ralrelia.Guest.Core.Remote.Interfaces;

namespace Ralrelia.Guest.Core.Installers
{
    [ExcludeFromCodeCoverage]
    public class RemoteLayeringClientInstaller : RemoteLayeringBaseInstaller
    {
        protected override void Install(IWindsorContainer container, ServiceEndpoint endpoint)
        {
            if (!container.Kernel.GetFacilities().OfType<TypedFactoryFacility>().Any())
            {
                container.AddFacility<TypedFactoryFacility>();
            }

            var clientCredentials = new ClientCredentials();
            // Lets the service impersonate the calling Windows identity; credentials must be on
            // the endpoint before the client registration uses it.
            clientCredentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Impersonation;
            endpoint.Behaviors.Add(clientCredentials);

            // The interceptor is transient, so each client proxy gets its own instance.
            container.Register(
                Component.For<ResultBaseInterceptor>().LifeStyle.Transient,
                Component.For<IRemoteLayeringServiceFactory>().AsFactory(),
                Component.For<IRemoteLayeringService>().Interceptors<ResultBaseInterceptor>().AsWcfClient(WcfEndpoint.FromEndpoint(endpoint))
            );
        }
    }
}
