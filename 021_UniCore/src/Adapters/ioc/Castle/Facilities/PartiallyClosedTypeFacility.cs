using System;
using System.Collections.Generic;
using System.Linq;
using global::Castle.Core;
using global::Castle.Core.Internal;
using global::Castle.MicroKernel;
using global::Castle.MicroKernel.Context;
using global::Castle.MicroKernel.Facilities;
using global::Castle.MicroKernel.Handlers;
using global::Castle.MicroKernel.ModelBuilder;
using Uni.Core.Base.Extensions;

namespace Uni.Core.Adapters.ioc.Castle.Facilities
{
    /// <summary>
    /// Lets an open generic component serve a service it closes in part, such as
    /// Marshaller&lt;T&gt; : ICustomMarshaller&lt;IVdsAsync, Task&lt;T&gt;&gt;: T is read off the requested
    /// service.
    /// </summary>
    public class PartiallyClosedTypeFacility : AbstractFacility
    {
        protected override void Init() => Kernel.ComponentModelBuilder.AddContributor(new Contributor());

        private class Contributor : IContributeComponentModelConstruction
        {
            public void ProcessModel(IKernel kernel, ComponentModel model)
            {
                // This applies only to open generic implementations, and never replaces a strategy
                // that is already set.
                if (model.Implementation.IsGenericTypeDefinition && !model.ExtendedProperties.Contains(Constants.GenericImplementationMatchingStrategy))
                {
                    model.ExtendedProperties[Constants.GenericImplementationMatchingStrategy] = new Strategy();
                }
            }
        }

        private class Strategy : IGenericImplementationMatchingStrategy
        {
            /// <summary>
            /// Each interface is tried, then each type of the ancestry, until one unifies with the
            /// requested type. For example, Marshaller&lt;T&gt; asked as
            /// ICustomMarshaller&lt;IVdsAsync, Task&lt;int&gt;&gt; gives [int]. An unbound
            /// parameter gives null, and no match at all gives null.
            /// </summary>
            public Type[] GetGenericArguments(ComponentModel model, CreationContext context)
            {
                var implementation = model.Implementation;
                foreach (var candidate in implementation.GetInterfaces().Concat(implementation.GetAncestry()))
                {
                    // Each candidate gets a fresh map, so a failed attempt leaves no partial
                    // bindings behind.
                    var bindings = new Dictionary<Type, Type>();
                    if (Unify(candidate, context.RequestedType, bindings))
                    {
                        return implementation.GetGenericArguments().Select(a => bindings.TryGetValue(a, out var t) ? t : null).ToArray();
                    }
                }
                return null;
            }

            private static bool Unify(Type pattern, Type actual, IDictionary<Type, Type> bindings)
            {
                if (pattern.IsGenericParameter)
                {
                    // A parameter seen twice must bind the same type, so IFoo<T,T> doesn't match
                    // IFoo<int,string>.
                    if (bindings.TryGetValue(pattern, out var bound))
                    {
                        return bound == actual;
                    }
                    bindings[pattern] = actual;
                    return true;
                }
                if (!pattern.IsGenericType)
                {
                    // Non-generic parts must be equal exactly, with no variance.
                    return pattern == actual;
                }
                return actual.IsGenericType && pattern.GetGenericTypeDefinition() == actual.GetGenericTypeDefinition()
                       && pattern.GetGenericArguments().Zip(actual.GetGenericArguments(), (p, a) => Unify(p, a, bindings)).All(x => x);
            }
        }
    }
}
