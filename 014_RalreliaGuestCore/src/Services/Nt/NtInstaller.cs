namespace Ralrelia.Guest.Core.Services.Nt
{
    using Castle.MicroKernel.Registration;
    using Castle.MicroKernel.SubSystems.Configuration;
    using Castle.Windsor;
    using Uni.Core.Adapters.ioc.Castle.Extensions;
    using Ralrelia.Guest.Core.Services.Nt.Internal;

    /// <summary>
    /// Registers the NT object manager, over the ntdll calls, whose failures the native method
    /// interceptor turns into exceptions unless [AllowedError] lets them through.
    /// </summary>
    public class NtInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(
                Component.For<NativeMethodInterceptor>().LifestyleTransient().OnlyNewServices(),
                Component.For<INtNativeMethods>().Interceptors<NativeMethodInterceptor>().StaticallyImplementedBy(typeof(NtNativeMethods)),
                Component.For<INtObjectManager>().ImplementedBy<NtObjectManager>());
        }
    }
}
