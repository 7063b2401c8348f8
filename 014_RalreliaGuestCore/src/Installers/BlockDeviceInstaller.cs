/*
 * Registers the block-device services: the file-system bitmap and cluster services, plus every
 * class in this assembly, including non-public ones, that derives from IBlockSource or
 * IBlockDestination.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

using Uni.Core.Adapters.ioc.Castle.Extensions;
using Uni.Core.Adapters.ioc.Castle.Facilities.UriResolution;

using Ralrelia.Guest.Core.BlockDevices.Interfaces;
using Ralrelia.Guest.Core.BlockDevices.Volumes;

namespace Ralrelia.Guest.Core.Installers
{
    public class BlockDeviceInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Ensures the UriResolverFacility is present through AddMissingFacility before the
            // registrations below.
            container.Kernel.AddMissingFacility<UriResolverFacility>();

            // The bitmap and cluster services keep the container's default lifestyle. Every
            // scanned source and destination is exposed under the base interface named in BasedOn
            // and is transient, so each resolve gets a new instance.
            container.Register(Component.For<IFileSystemBitmapService>().ImplementedBy<FileSystemBitmapService>(),
                Component
                    .For<IFileSystemClusterService>()
                    .ImplementedBy<FileSystemClusterService>(),
                Classes
                    .FromThisAssembly()
                    .IncludeNonPublicTypes()
                    .BasedOn<IBlockSource>()
                    .WithServiceBase()
                    .LifestyleTransient(),
                Classes
                    .FromThisAssembly()
                    .IncludeNonPublicTypes()
                    .BasedOn<IBlockDestination>()
                    .WithService.Base()
                    .LifestyleTransient());
        }
    }
}
