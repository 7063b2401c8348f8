/*
 * When Windsor builds a component's model, it registers the assembly of the component's first
 * service with the COM object facility. It then appends the scoped COM interceptor and allows the
 * proxy target to be changed. ConfigureComponentModel does nothing.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Castle.Core;
using Castle.DynamicProxy;
using Castle.MicroKernel;
using Castle.MicroKernel.ModelBuilder;
using Castle.MicroKernel.Proxy;
using Uni.Core.Adapters.ioc.Castle.Extensions;

namespace Ralrelia.Guest.Core.Facilities.ComObject
{
    [ExcludeFromCodeCoverage]
    public class ScopedComObjectDescriptor : IComponentModelDescriptor
    {
        public void BuildComponentModel(IKernel kernel, ComponentModel model)
        {
            // First throws if the model has no services; the facility learns the COM types of that
            // whole assembly.
            kernel.GetFacility<ComObjectFacility>()
                .AddTypesFrom(model.Services.First().Assembly);
            model.Interceptors.AddLast(InterceptorReference.ForType<ScopedComObjectInterceptor>());
            // Makes the component's proxy one whose target can be swapped; the true argument
            // creates the proxy options when the model has none.
            ProxyOptionsUtil.ObtainProxyOptions(model, true).AllowChangeTarget = true;
        }

        public void ConfigureComponentModel(IKernel kernel, ComponentModel model)
        {
        }
    }
}
