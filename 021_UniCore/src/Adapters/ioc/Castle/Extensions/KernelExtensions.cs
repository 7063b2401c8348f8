using System.Linq;
using global::Castle.MicroKernel;
using global::Castle.MicroKernel.ModelBuilder.Descriptors;
using global::Castle.MicroKernel.Registration;
using global::Castle.Core;
using global::Castle.MicroKernel.Proxy;

namespace Uni.Core.Adapters.ioc.Castle.Extensions
{
    public static class KernelExtensions
    {
        /// <summary>
        /// Adds the facility unless the kernel has one of its type already.
        /// </summary>
        public static IKernel AddMissingFacility<T>(this IKernel kernel) where T : IFacility, new()
        {
            if (kernel.GetFacility<T>() == null)
            {
                kernel.AddFacility<T>();
            }
            return kernel;
        }

        public static T GetFacility<T>(this IKernel kernel) where T : IFacility
        {
            return kernel.GetFacilities().OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Implements the interface by the public static methods of the same names on the type
        /// (System.Environment, Marshal, a NativeMethods class...), after any interceptors the
        /// registration already has.
        /// </summary>
        public static ComponentRegistration<T> StaticallyImplementedBy<T>(this ComponentRegistration<T> registration, System.Type type) where T : class
        {
            return registration.AddDescriptor(new DelegatingModelDescriptor(
                (kernel, model) =>
                {
                    model.ObtainProxyOptions().OmitTarget = true;
                    model.ExtendedProperties[StaticForwardingInterceptor.StaticTypeKey] = type;
                },
                (kernel, model) =>
                {
                    model.Interceptors.AddLast(InterceptorReference.ForType<StaticForwardingInterceptor>());
                    if (!kernel.HasComponent(typeof(StaticForwardingInterceptor)))
                    {
                        kernel.Register(Component.For<StaticForwardingInterceptor>().LifestyleTransient());
                    }
                }));
        }
    }
}
