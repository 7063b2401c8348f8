/*
 * Registers the Virtual Disk Service plumbing. Every custom marshaller in this assembly is
 * registered under its closed ICustomMarshaller interface. The loader is created as a COM object
 * from its CLSID. A Task<IVdsService> is registered whose factory loads the service on the thread
 * pool, and a VdsUtility is registered as well. The PartiallyClosedTypeFacility is added first
 * when missing.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;

using Castle.MicroKernel;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

using Uni.Core.Adapters.ioc.Castle.Facilities;

using Ralrelia.Guest.Core.Marshallers.Interfaces;
using Ralrelia.Guest.Core.Services.Disks;
using Ralrelia.Guest.Core.Services.Vds;
using Ralrelia.Guest.Core.Services.Vds.Interfaces;

namespace Ralrelia.Guest.Core.Installers
{
    [ExcludeFromCodeCoverage]
    public class VdsInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            if (!container.Kernel.GetFacilities().OfType<PartiallyClosedTypeFacility>().Any())
            {
                container.AddFacility<PartiallyClosedTypeFacility>();
            }

            // BasedOn with the open ICustomMarshaller<,> picks up each concrete marshaller, which
            // is registered under the closed interface it implements.
            container.Register(
                Classes.FromThisAssembly()
                    .BasedOn(typeof(ICustomMarshaller<,>))
                    .WithServiceBase(),
                Component.For<IVdsServiceLoader>().UsingFactoryMethod(CreateVdsService),
                Component.For<Task<IVdsService>>().UsingFactoryMethod(AsyncCreateVdsService, managedExternally: true),
                Component.For<IVdsUtility>().ImplementedBy<VdsUtility>()
            );
        }

        private IVdsServiceLoader CreateVdsService()
        {
            // Creates the COM class registered under Constants.ServiceLoaderClsid and casts it to
            // the loader interface; the cast throws if the object doesn't support it.
            return (IVdsServiceLoader)Activator.CreateInstance(Type.GetTypeFromCLSID(Constants.ServiceLoaderClsid));
        }

        private static Task<IVdsService> AsyncCreateVdsService(IKernel kernel)
        {
            // Both resolving the loader and LoadService run on a thread-pool thread, so the caller
            // gets a task instead of blocking. managedExternally above keeps the container from
            // managing the task's lifetime.
            return Task.Run(() => kernel.Resolve<IVdsServiceLoader>().LoadService());
        }
    }
}
