/*
 * Registers the core guest services: overlapped files and resource pools with their typed
 * factories, the stub, native-method and activator-exception interceptors, and token, file-locking
 * and Windows service-control services. It also registers virtual disks with their factory and
 * service, partition, block-copy and advanced-file services, and the Marshal, NativeMethods and
 * Environment classes through StaticallyImplementedBy. Components without an explicit lifestyle
 * get the container's default singleton. OverlappedFile, ResourcePool, NativeMethodInterceptor and
 * VirtualDisk are transient, so each resolve or factory call yields a new instance.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using Castle.Facilities.TypedFactory;
using Castle.Facilities.WcfIntegration;
using Castle.MicroKernel;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

using Uni.Core;
using Uni.Core.Adapters.ioc.Castle.Extensions;
using Uni.Core.Adapters.ioc.Castle.Facilities.UriResolution;
using Uni.Core.Interfaces;
using Uni.Core.Services;

using Ralrelia.Guest.Core.Components;
using Ralrelia.Guest.Core.Components.Interfaces;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.Core.Services.VirtualDisks;

using Environment = System.Environment;

namespace Ralrelia.Guest.Core.Installers
{
    [ExcludeFromCodeCoverage]
    public class GuestCoreInstaller : IWindsorInstaller
    {
        private static readonly Type ShellLinkType = Type.GetTypeFromCLSID(new Guid("00021401-0000-0000-C000-000000000046"));

        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // The AsFactory registrations below need TypedFactoryFacility, so it is added before
            // Register runs.
            container.Kernel.AddMissingFacility<TypedFactoryFacility>();
            container.Kernel.AddMissingFacility<UriResolverFacility>();

            // The factories are interfaces with no implementation; the typed factory facility
            // supplies the calls that resolve the matching components. IResourcePool<> is
            // registered open and closed per requested argument. INativeMethods calls pass through
            // NativeMethodInterceptor, and VirtualDiskService calls pass through
            // ComponentActivatorExceptionInterceptor.
            container.Register(
                Component.For<IOverlappedFile>().ImplementedBy<OverlappedFile>().LifestyleTransient(),
                Component.For<IOverlappedFileFactory>().AsFactory(),

                Component.For(typeof(IResourcePool<>)).ImplementedBy(typeof(ResourcePool<>)).LifestyleTransient(),
                Component.For<IResourcePoolFactory>().AsFactory(),

                Component.For<StubInterceptor>(),
                Component.For<ITokenService>().ImplementedBy<TokenService>(),
                Component.For<IFileLockingService>().ImplementedBy<WindowsFileLockingService>(),
                Component.For<NativeMethodInterceptor>().ImplementedBy<NativeMethodInterceptor>().LifestyleTransient(),
                Component.For<ComponentActivatorExceptionInterceptor>(),

                Component.For<IMarshal>().StaticallyImplementedBy(typeof(System.Runtime.InteropServices.Marshal)),
                Component.For<INativeMethods>().Interceptors<NativeMethodInterceptor>().StaticallyImplementedBy(typeof(NativeMethods)),

                Component.For<IVirtualDisk>().ImplementedBy<VirtualDisk>().LifeStyle.Transient,

                Component.For<IVirtualDiskFactory>().AsFactory(),

                Component.For<IVirtualDiskService>().Interceptors<ComponentActivatorExceptionInterceptor>().ImplementedBy<VirtualDiskService>(),

                Component.For<IPartitionService>().ImplementedBy<PartitionService>(),

                Component.For<IBlockCopyService>().ImplementedBy<BlockCopyService>(),

                Component.For<IWindowsServiceControl>().ImplementedBy<WindowsServiceControl>(),
                Component.For<IAdvancedFileService>().ImplementedBy<AdvancedFileService>(),

                Component.For<IEnvironment>().StaticallyImplementedBy(typeof(Environment))
            );
        }
    }
}
