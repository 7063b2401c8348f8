/*
 * Assembles the guest layering service's Windsor container. Install first adds a collection
 * resolver and the facilities that later registrations rely on. It then runs the nested
 * installers, and only after that registers this service's own components in one Register call.
 * Typed factories declared with AsFactory resolve the component they are paired with.
 * IAdPrincipalContextFactory and IHashAlgorithmFactory therefore yield a fresh object per call
 * because their targets are transient. The other factory pairs set no lifestyle here, so Windsor's
 * default singleton applies unless the implementation declares one.
 */
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.Resolvers.SpecializedResolvers;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using Uni.Core.Adapters.ioc.Castle.Extensions;
using Uni.Core.Adapters.ioc.Castle.Facilities;
using Uni.Core.Adapters.ioc.Castle.Facilities.PropertyInjection;
using Uni.Core.Installers;
using Ralrelia.Guest.Core.Installers;
using Ralrelia.Guest.Core.Registry;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.LayeringService.Events;
using Ralrelia.Guest.LayeringService.Installers.MachineIdentity;
using Ralrelia.Guest.LayeringService.Interceptors;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.LayeringService.RegistryServices;
using Ralrelia.Guest.LayeringService.Services;
using Ralrelia.Guest.LayeringService.Services.OemDrivers;
using Ralrelia.Guest.LayeringService.Services.TaskScheduleServiceSupport;

namespace Ralrelia.Guest.LayeringService.Installers
{
    /// <summary>
    /// Implements IWindsorInstaller so a container can run it through container.Install. Nothing is
    /// resolved during Install, so a dependency that cannot be satisfied only surfaces when a
    /// component is first resolved.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class LayerServiceInstaller : IWindsorInstaller
    {
        /// <summary>
        /// In the Register call, components given no lifestyle take Windsor's default singleton.
        /// IAdPrincipalContext and IHashAlgorithm are set transient, so each resolution yields a
        /// new object. IImpersonator receives an IWindowsIdentity wrapping
        /// WindowsIdentity.GetCurrent(), which is evaluated once here, so it holds the account the
        /// process runs as at install time. IEventManager and IDistributedEventManager are
        /// forwarded to one DistributedEventManager singleton, so both resolve the same instance.
        /// IDynamicLayeringService has two implementations and no stub. A single dependency on it
        /// gets SessionDynamicLayeringService, the first registered, unless a handler selector
        /// picks the other.
        /// </summary>
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // CollectionResolver lets a constructor parameter that is an array or generic
            // collection of a service receive the registered implementations instead of one chosen
            // component. It is added before any registration or resolve, so no component is built
            // without it.
            container.Kernel.Resolver.AddSubResolver(new CollectionResolver(container.Kernel));
            // Facilities are added before the nested installers and the Register call. Hooks a
            // facility installs, such as model contributors, apply only to components registered
            // after the facility exists. A component registered earlier would miss that handling.
            container.Kernel.AddMissingFacility<PropertyInjectionFacility>();
            // TypedFactoryFacility must exist before any AsFactory registration, including those
            // made by the nested installers. RegistryServicesInstaller adds it only when absent,
            // because Windsor rejects a second facility of the same type. Since it runs after this
            // line, it finds the facility already present.
            container.Kernel.AddMissingFacility<TypedFactoryFacility>();
            container.Kernel.AddMissingFacility<UseAppSettingFacility>();
            // Added before every AsStub pair below. When each implementation's model is built, a
            // contributor such as MachineIdentityContributor can then tell the
            // MachineIdentitySelector which services carry machine identity attributes. Components
            // registered before this line would leave the selector with no opinion on their
            // services.
            container.Kernel.AddMissingFacility<MachineIdentityFacility>();
            container.Kernel.AddMissingFacility<ContextFacility>();

            // The nested installers run before this class's own Register call. Windsor treats the
            // first component registered for a service as its default. If a nested installer and
            // the list below both registered the same service, a single dependency would get the
            // installer's component unless a handler selector chose another.
            // ScheduledEventsInstaller reads VolumeCheckInterval while it runs, so that setting is
            // fixed at install time.
            container.Install(
                new RegistryServicesInstaller(),
                new RegistryInstaller(),
                new GuestCoreInstaller(),
                new VolumeServiceInstaller(),
                new ScheduledEventsInstaller(),
                new VdsInstaller(),
                new Ralrelia.Guest.Core.Services.Nt.NtInstaller(),
                new DataSourceInstaller(),
                new AssignmentsInstaller(),
                new Uni.Core.Installers.JsonInstaller(),
                new Uni.Core.Installers.TaskInstaller(),
                new WinTaskSchedulerInstaller(),
                new OemDriverServiceInstaller());

            // Where a service is registered first with AsStub and then with real implementations,
            // MachineIdentitySelector gives a single dependency the first implementation whose
            // machine identity attributes accept this machine, and the stub where none does.
            container.Register(
                Component.For<IUserRestrictionService>().AsStub<IUserRestrictionService>(),
                Component.For<IUserRestrictionService>().ImplementedBy<SessionUserRestrictionService>(),
                Component.For<ICompositingManager>().ImplementedBy<CompositingManager>(),
                Component.For<RpcRequestInterceptor>(),
                Component.For<IRequestService>().ImplementedBy<RequestService>(),
                Component.For<IImpersonator>().ImplementedBy<Impersonator>().DependsOn(
                    Dependency.OnValue<IWindowsIdentity>(new WindowsId(WindowsIdentity.GetCurrent()))),
                Component.For<IUserLayerMetadataService>().AsStub<IUserLayerMetadataService>(),
                Component.For<IUserLayerMetadataService>().ImplementedBy<UserLayerMetadataService>(),
                Component.For<INativeFileStreamFactory>().ImplementedBy<NativeFileStreamFactory>(),
                Component.For<IWindowsPassthroughService>().ImplementedBy<WindowsPassthroughService>(),
                Component.For<Uni.Core.Services.ICoreHelperService>().ImplementedBy<Uni.Core.Services.CoreHelperService>(),
                Component.For<IUserLayerService>().ImplementedBy<UserLayerService>(),
                Component.For<IUserLayerSizeService>().ImplementedBy<UserLayerSizeService>(),
                Component.For<IPathGenerator>().ImplementedBy<PathGeneratorService>().LifestyleSingleton(),
                Component.For<IUniRsdConfigurationService>().ImplementedBy<UniRsdConfigurationService>(),
                Component.For<IUnifltrConfigurationService>().ImplementedBy<UnifltrConfigurationService>(),
                Component.For<ISessionEventRegistrar>().ImplementedBy<SessionEventRegistrar>(),
                Component.For<ISessionEventHandler>()
                    .ImplementedBy<SessionEventHandler>()
                    .Interceptors<RpcRequestInterceptor>().SelectInterceptorsWith(new RpcCallbackSelector())
                    .LifeStyle.Singleton,
                Component.For<ILogonInfoService>().ImplementedBy<LogonInfoService>(),
                Component.For<Uni.Core.Interfaces.IExecutionService>().ImplementedBy<Uni.Core.Services.ExecutionService>().LifeStyle.Singleton,

                Component.For<ILayerSettingsService>().ImplementedBy<LayerSettingsService>().LifeStyle.Singleton,
                Component.For<ILayerConfigService>().ImplementedBy<LayerConfigService>().LifeStyle.Singleton,
                Component.For<ILayerAttachService>().ImplementedBy<LayerAttachService>().LifeStyle.Singleton,
                Component.For<IUserInfoService>().ImplementedBy<UserInfoService>().LifeStyle.Singleton,
                Component.For<Uni.Core.EventManager.Interfaces.IEventManager, Uni.Core.EventManager.Interfaces.IDistributedEventManager>()
                    .ImplementedBy<Uni.Core.EventManager.Adapters.DistributedEventManager.DistributedEventManager>()
                    .LifeStyle.Singleton,
                Component.For<IActiveDirectoryInfoService>().ImplementedBy<ActiveDirectoryInfoService>().LifeStyle.Singleton,
                Component.For<IMachineIdentityService>().ImplementedBy<MachineIdentityService>().LifeStyle.Singleton,
                Component.For<IQuotaService>().ImplementedBy<QuotaService>(),
                Component.For<IUserLayerInitializationService>().AsStub<IUserLayerInitializationService>(),
                Component.For<IUserLayerInitializationService>().ImplementedBy<UserLayerInitializationService>(),
                Component.For<IUserLayerCreationService>().ImplementedBy<UserLayerCreationService>(),
                Component.For<Uni.Core.Base.Interfaces.IClock>().ImplementedBy<Uni.Core.Base.LocalMachineClock>(),
                Component.For<IUserLayerAttachDetachService>().ImplementedBy<UserLayerAttachDetachService>(),

                Component.For<IDynamicLayeringService>()
                    .ImplementedBy<SessionDynamicLayeringService>()
                    .LifestyleSingleton(),
                Component.For<IDynamicLayeringService>().ImplementedBy<VdiDynamicLayeringService>().LifestyleSingleton(),
                Component.For<IActiveDirectoryQueryService>().ImplementedBy<ActiveDirectoryQueryService>().LifestyleSingleton(),
                Component.For<IAdPrincipalContext>().ImplementedBy<AdPrincipalContext>().LifestyleTransient(),
                Component.For<IAdPrincipalContextFactory>().AsFactory(),
                Component.For<IAdFindBy>().ImplementedBy<AdFindBy>().LifestyleSingleton(),
                Component.For<Uni.Core.LayerAnalysis.IRuleSerializationService>().ImplementedBy<Uni.Core.LayerAnalysis.RuleSerializationService>(),
                Component.For<Uni.Core.LayerAnalysis.IPathService>().ImplementedBy<Uni.Core.LayerAnalysis.PathService>(),
                Component.For<Uni.Core.Interfaces.IFileService>().ImplementedBy<Uni.Core.Services.FileService>(),
                Component.For<IDeleteTokenService>().ImplementedBy<DeleteTokenService>(),
                Component.For<Uni.Core.Interfaces.IGuestFileProducerConsumer>().ImplementedBy<Uni.Core.Services.GuestFileProducerConsumer>(),
                Component.For<IGuestMachineAssociationService>().ImplementedBy<GuestMachineAssociationService>(),
                Component.For<ILayerServiceFileReader>().ImplementedBy<LayerServiceFileReader>(),
                Component.For<IWindowsServiceManager>().ImplementedBy<WindowsServiceManager>(),
                Component.For<Uni.Core.Interfaces.IShellRunService>().ImplementedBy<Uni.Core.Services.ShellRunService>(),
                Component.For<Uni.Core.Interfaces.IJsonConverter>().ImplementedBy<Uni.Core.Services.JsonConverter>(),
                Component.For<Uni.Core.Interfaces.ITextConverterService>().ImplementedBy<Uni.Core.Services.TextConverterService>(),
                Component.For<IUserLayerPostMountService>().AsStub<IUserLayerPostMountService>(),
                Component.For<IUserLayerPostMountService>().ImplementedBy<Windows10UserLayerPostMountService>(),
                Component.For<IUserLayerPostMountService>().ImplementedBy<Office365LayerPostMountService>(),
                Component.For<IWindowsSearchIndexService>().ImplementedBy<WindowsSearchIndexService>().LifeStyle.Singleton,
                Component.For<IUserLayerRepairService>().AsStub<IUserLayerRepairService>(),
                Component.For<IUserLayerRepairService>().ImplementedBy<UserLayerRepairService>().LifeStyle.Singleton,
                Component.For<IUserLayerUpdateService>().AsStub<IUserLayerUpdateService>(),
                Component.For<IUserLayerUpdateService>().ImplementedBy<UserLayerUpdateService>().LifeStyle.Singleton,
                Component.For<IUserLayerRepairConfigFileService>().ImplementedBy<UserLayerRepairConfigFileService>(),
                Component.For<IPrincipalService>().StaticallyImplementedBy(typeof(System.DirectoryServices.AccountManagement.Principal)),
                Component.For<IMoveFilesDatabaseService>().ImplementedBy<MoveFilesDatabaseService>(),
                Component.For<IMoveFilesDatabaseServiceFactory>().AsFactory(),
                Component.For<IMoveFilesDatabase>().ImplementedBy<MoveFilesDatabaseService.MoveFilesDatabase>(),
                Component.For<IMoveFilesDatabaseFactory>().AsFactory(),
                Component.For<IFileStreamServiceLite>().ImplementedBy<FileStreamServiceLite>(),
                Component.For<IFileStreamServiceLiteFactory>().AsFactory(),
                Component.For<IBinaryReaderService>().ImplementedBy<BinaryReaderService>(),
                Component.For<IBinaryReaderServiceFactory>().AsFactory(),
                Component.For<IBinaryWriterService>().ImplementedBy<BinaryWriterService>(),
                Component.For<IBinaryWriterServiceFactory>().AsFactory(),
                Component.For<IFileInfoService>().ImplementedBy<FileInfoService>(),
                Component.For<IFileInfoServiceFactory>().AsFactory(),
                Component.For<ITaskScheduleService>().ImplementedBy<TaskScheduleService>().LifeStyle.Singleton,
                Component.For<IUserLayerExpandService>().ImplementedBy<UserLayerExpandService>(),
                Component.For<IFontService>().ImplementedBy<FontService>(),
                Component.For<IUserServicesService>().ImplementedBy<UserServicesService>(),
                Component.For<IUserLayerProfileCompatService>().AsStub<IUserLayerProfileCompatService>(),
                Component.For<IUserLayerProfileCompatService>().ImplementedBy<UserLayerProfileCompatService>().LifeStyle.Singleton,

                Component.For<IDiagnosticLogfileService>().ImplementedBy<DiagnosticLogfileService>().LifeStyle.Singleton,
                Component.For<IAltitudeCheckService>().ImplementedBy<AltitudeCheckService>().LifeStyle.Singleton,
                Component.For<ILogonLogoffCaptureService>().AsStub<ILogonLogoffCaptureService>(),
                Component.For<ILogonLogoffCaptureService>().ImplementedBy<LogonLogoffCaptureService>().LifeStyle.Singleton,
                Component.For<IStaleUserProfileDisableService>().AsStub<IStaleUserProfileDisableService>(),
                Component.For<IStaleUserProfileDisableService>().ImplementedBy<StaleUserProfileDisableService>().LifeStyle.Singleton,
                Component.For<IUserLogonScriptService>().ImplementedBy<UserLogonScriptService>().LifeStyle.Singleton,
                Component.For<IPerfMonService>().ImplementedBy<PerfMonService>().LifeStyle.Singleton,
                Component.For<Uni.Core.Interfaces.IHashAlgorithm>().ImplementedBy<Uni.Core.Services.Sha256Algorithm>().LifestyleTransient(),
                Component.For<Uni.Core.Interfaces.IHashAlgorithmFactory>().AsFactory(),
                Component.For<IUserLayerPreFileSystemMountService>().ImplementedBy<UserLayerPreFileSystemMountService>().LifestyleSingleton(),
                Component.For<ILocalBrokerConfigService>().ImplementedBy<LocalBrokerConfigService>().LifeStyle.Singleton,
                Component.For<IVirtualDiskOptimizationService>().ImplementedBy<VirtualDiskOptimizationService>().LifeStyle.Singleton);
        }
    }
}
