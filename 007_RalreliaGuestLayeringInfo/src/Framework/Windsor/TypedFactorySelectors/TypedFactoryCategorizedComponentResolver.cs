/*
 * Windsor typed-factory resolver that lets a factory call choose a component by category. At
 * construction it reads the category from the first string parameter whose name contains
 * "category" in any case. When resolving, it looks for components of the requested type whose
 * implementation has a System.ComponentModel CategoryAttribute with exactly that value. With no
 * category parameter, or with zero or several matches, it uses the base resolver.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Castle.Core;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel;

namespace Ralrelia.Guest.LayeringInfo.Framework.Windsor.TypedFactorySelectors
{
    public class TypedFactoryCategorizedComponentResolver : TypedFactoryComponentResolver
    {
        private readonly string _category;

        public TypedFactoryCategorizedComponentResolver(
            string componentName, Type componentType, Arguments additionalArguments,
            bool fallbackToResolveByTypeIfNameNotFound, Type actualSelectorType,
            IEnumerable<ParameterInfo> methodParameters)
            : base(componentName, componentType, additionalArguments, fallbackToResolveByTypeIfNameNotFound,
                   actualSelectorType)
        {
            // ToLower makes the match case-insensitive, so parameters named "category" or
            // "userCategory" both qualify; a non-string parameter never does.
            var categoryParamName =
                methodParameters
                    .FirstOrDefault(x => x.ParameterType == typeof(string) && x.Name.ToLower().Contains("category"))
                    ?.Name;
            _category = categoryParamName != null ? (string) additionalArguments[categoryParamName] : null;
        }

        public override object Resolve(Castle.MicroKernel.IKernelInternal kernel, Castle.MicroKernel.IReleasePolicy scope)
        {
            if (_category != null)
            {
                // Implementation can be null, hence ?.; the category comparison is an exact,
                // case-sensitive string equality.
                var candidates = kernel.GetHandlers(componentType)
                                    .Where(x => x.ComponentModel.Implementation?.GetCustomAttribute<CategoryAttribute>()
                                                ?.Category == _category)
                                    .Select(x => x.ComponentModel.ComponentName)
                                    .ToList();

                // Only a single match is used; two components with the same category fall through
                // to the base resolver, as no match does.
                if (candidates.Count == 1)
                {
                    // Resolving by the component's name picks exactly the matched handler while
                    // still passing on the factory arguments and release scope.
                    return kernel.Resolve(candidates[0].Name, componentType, additionalArguments, scope);
                }
            }

            return BaseResolve(kernel, scope);
        }

        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        internal virtual object BaseResolve(Castle.MicroKernel.IKernelInternal kernel, Castle.MicroKernel.IReleasePolicy scope)
        {
            return base.Resolve(kernel, scope);
        }
    }
}
