/*
 * Two Windsor typed-factory component selectors that replace the default resolver with
 * TypedFactoryCategorizedComponentResolver, so a category string argument of the factory method
 * can choose the component. SelectorByCategory passes every parameter of the factory method to the
 * resolver. SelectorByTypeAndCategory first skips the leading parameters counted by
 * NumberOfGenericArguments, and the resolver then searches the rest for a category parameter.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Ralrelia.Guest.LayeringInfo.Framework.Windsor.TypedFactorySelectors
{
    [ExcludeFromCodeCoverage]
    public class SelectorByCategory : Castle.Facilities.TypedFactory.DefaultTypedFactoryComponentSelector
    {
        protected override Func<Castle.MicroKernel.IKernelInternal, Castle.MicroKernel.IReleasePolicy, object>
            BuildFactoryComponent(System.Reflection.MethodInfo method, string componentName, Type componentType,
                                  Castle.MicroKernel.Arguments additionalArguments)
        {
            // A resolver is created with this call's name, type and arguments, and its Resolve
            // method is returned as the factory delegate.
            return new TypedFactoryCategorizedComponentResolver(
                componentName, componentType, additionalArguments, FallbackToResolveByTypeIfNameNotFound,
                GetType(), method.GetParameters()).Resolve;
        }
    }

    [ExcludeFromCodeCoverage]
    public class SelectorByTypeAndCategory : Uni.Core.Adapters.ioc.Castle.Selectors.SelectorByClosingGenericWithArgs
    {
        public SelectorByTypeAndCategory(Type openGeneric) : base(openGeneric)
        { }

        protected override Func<Castle.MicroKernel.IKernelInternal, Castle.MicroKernel.IReleasePolicy, object>
            BuildFactoryComponent(System.Reflection.MethodInfo method, string componentName, Type componentType,
                                  Castle.MicroKernel.Arguments additionalArguments)
        {
            return new TypedFactoryCategorizedComponentResolver(
                componentName, componentType, additionalArguments, FallbackToResolveByTypeIfNameNotFound,
                GetType(), method.GetParameters().Skip(NumberOfGenericArguments)).Resolve;
        }
    }
}
