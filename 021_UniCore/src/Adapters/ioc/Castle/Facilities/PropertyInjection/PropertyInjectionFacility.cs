using System;
using global::Castle.MicroKernel.Facilities;
using Uni.Core.Adapters.ioc.Castle.Facilities.Injectable;

namespace Uni.Core.Adapters.ioc.Castle.Facilities.PropertyInjection
{
    /// <summary>
    /// A property the container must fill after construction, whatever its setter's access.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class InjectedAttribute : Attribute
    {
    }

    /// <summary>
    /// Fills the [Injected] properties of the components the container creates, from the
    /// resolve's arguments or the container.
    /// </summary>
    public class PropertyInjectionFacility : AbstractFacility
    {
        protected override void Init() => Kernel.ComponentModelBuilder.AddContributor(new InjectablePropertiesContributor());
    }
}
