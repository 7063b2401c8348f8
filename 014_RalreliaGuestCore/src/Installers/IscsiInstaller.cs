/*
 * Registers the iSCSI native method wrapper, targets with their typed factory, and the iSCSI
 * service. The native wrapper and targets are given a map from each IscsiError value to its
 * description text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Castle.Facilities.TypedFactory;
using Castle.MicroKernel;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

using Uni.Core.Adapters.ioc.Castle.Extensions;

using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Iscsi;
using Ralrelia.Guest.Core.Services.Iscsi.Native;
using Ralrelia.Guest.Core.Services.Iscsi.Native.Enums;

namespace Ralrelia.Guest.Core.Installers
{
    public class IscsiInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Kernel.AddMissingFacility<TypedFactoryFacility>();
            // Reads every public static field of IscsiError and keys its value, unboxed as int, to
            // the text of its DescriptionAttribute. A field without that attribute throws
            // NullReferenceException, and two fields with the same value make ToDictionary throw.
            IReadOnlyDictionary<int, string> errorMessageMap = typeof(IscsiError).GetFields(BindingFlags.Static | BindingFlags.Public).ToDictionary(f => (int)f.GetValue(null), f => f.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>().Description);
            // One Arguments instance, with the map under the name ErrorMessageMap, shared by both
            // registrations below.
            var args = Arguments.FromProperties(new { ErrorMessageMap = errorMessageMap } );

            // The native wrapper gets the map added as dynamic parameters on every resolve, routed
            // through NativeMethodInterceptor. Each transient IscsiTarget gets it as a fixed
            // dependency.
            container.Register(
                Component.For<IIscsiNativeMethods>().Interceptors<NativeMethodInterceptor>().StaticallyImplementedBy(typeof(IscsiNativeMethods))
                    .DynamicParameters((k, p) => p.Add(args)),
                Component
                    .For<IIscsiTarget>()
                    .ImplementedBy<IscsiTarget>()
                    .LifestyleTransient()
                    .DependsOn(args),


                Component.For<IIscsiTargetFactory>().AsFactory(),
                Component.For<IIscsiService>().ImplementedBy<IscsiService>()
            );
        }
    }
}
