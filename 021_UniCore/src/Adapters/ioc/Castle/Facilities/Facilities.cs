using System.Configuration;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using global::Castle.Core;
using global::Castle.MicroKernel;
using global::Castle.MicroKernel.Context;
using global::Castle.MicroKernel.Facilities;
using global::Castle.MicroKernel.Registration;
using Uni.Core.Adapters.ioc.Castle.Attributes;
using Uni.Core.Adapters.ioc.Castle.Extensions;
using Uni.Core.Attributes;
using Uni.Core.Base;
using Uni.Core.Interfaces;

namespace Uni.Core.Adapters.ioc.Castle.Facilities
{
    /// <summary>
    /// Fills constructor parameters marked [UseAppSetting] from the application settings.
    /// </summary>
    public class UseAppSettingFacility : AbstractFacility
    {
        protected override void Init() => Kernel.Resolver.AddSubResolver(new AppSettingResolver());

        private class AppSettingResolver : ISubDependencyResolver
        {
            /// <summary>
            /// This resolves only constructor parameters that carry [UseAppSetting].
            /// </summary>
            public bool CanResolve(CreationContext context, ISubDependencyResolver contextHandlerResolver, ComponentModel model, DependencyModel dependency) =>
                SettingOf(dependency) != null;

            public object Resolve(CreationContext context, ISubDependencyResolver contextHandlerResolver, ComponentModel model, DependencyModel dependency)
            {
                var setting = SettingOf(dependency);
                // A configured value wins over Default. If neither exists, null is injected.
                var text = ConfigurationManager.AppSettings[setting.Name] ?? setting.Default;
                return text == null ? null : AppSettings.GetValue(dependency.TargetItemType, text);
            }

            /// <summary>
            /// The parameter is found by matching its name to the dependency key. Property
            /// dependencies give null.
            /// </summary>
            private static UseAppSettingAttribute SettingOf(DependencyModel dependency) =>
                (dependency as ConstructorDependencyModel)?.Constructor.Constructor.GetParameters()
                .FirstOrDefault(p => p.Name == dependency.DependencyKey).Get<UseAppSettingAttribute>();
        }
    }

    /// <summary>
    /// Makes the logical call context, which flows with a request across async calls, a service.
    /// </summary>
    public class ContextFacility : AbstractFacility
    {
        protected override void Init()
        {
            // ICallContext has no instance class. Its calls are bound to the static members of
            // CallContext.
            Kernel.Register(Component.For<ICallContext>().StaticallyImplementedBy(typeof(CallContext)));
        }
    }
}
