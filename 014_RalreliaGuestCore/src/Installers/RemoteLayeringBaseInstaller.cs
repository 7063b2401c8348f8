/*
 * Base for the remote layering installers. Install makes sure a WcfFacility exists, builds the
 * service endpoint, and passes both to the abstract overload that subclasses implement.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Description;

using Castle.Facilities.WcfIntegration;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

using Uni.Core.Contract.Results;

using Ralrelia.Guest.Core.Remote.Interfaces;

namespace Ralrelia.Guest.Core.Installers
{
    [ExcludeFromCodeCoverage]
    public abstract class RemoteLayeringBaseInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Adds the facility only when none is registered yet, so more than one WCF installer
            // can run against one container.
            if (!container.Kernel.GetFacilities().OfType<WcfFacility>().Any())
            {
                container.AddFacility<WcfFacility>();
            }

            Install(container, CreateEndpoint());
        }

        protected abstract void Install(IWindsorContainer container, ServiceEndpoint endpoint);

        /// <summary>
        /// Creates a new endpoint on every call, so a subclass can add behaviors to it freely. It
        /// describes IRemoteLayeringService over a local named pipe.
        /// </summary>
        private static ServiceEndpoint CreateEndpoint()
        {
            return new ServiceEndpoint(ContractDescription.GetContract(typeof(IRemoteLayeringService)),
                new NetNamedPipeBinding(),
                new EndpointAddress(@"net.pipe://localhost/Ralrelia/RemoteLayeringService"));
        }
    }
}
