using System;
using System.Collections.Generic;
using global::Castle.Core;
using global::Castle.MicroKernel;
using global::Castle.MicroKernel.Context;

namespace Uni.Core.Adapters.ioc.Castle.Resolvers
{
    /// <summary>
    /// Fills a dependency on IDictionary&lt;string, T&gt; (or IReadOnlyDictionary) with every
    /// component of T, by component name.
    /// </summary>
    public class DictionaryResolver : ISubDependencyResolver
    {
        private readonly IKernel _kernel;

        public DictionaryResolver(IKernel kernel)
        {
            _kernel = kernel;
        }

        public bool CanResolve(CreationContext context, ISubDependencyResolver contextHandlerResolver, ComponentModel model, DependencyModel dependency)
        {
            // Other resolvers are left to handle the dependency unless it is a string-keyed
            // dictionary and at least one T is registered.
            var itemType = ItemType(dependency.TargetItemType);
            return itemType != null && _kernel.HasComponent(itemType);
        }

        public object Resolve(CreationContext context, ISubDependencyResolver contextHandlerResolver, ComponentModel model, DependencyModel dependency)
        {
            var itemType = ItemType(dependency.TargetItemType);
            // Dictionary<string,T> is built by reflection because T is known only at run time. It
            // serves both dictionary interfaces.
            var dictionary = (System.Collections.IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(typeof(string), itemType));
            foreach (var handler in _kernel.GetAssignableHandlers(itemType))
            {
                // Each entry is keyed by component name. Every component whose service is
                // assignable to T is resolved.
                dictionary[handler.ComponentModel.Name] = _kernel.Resolve(handler.ComponentModel.Name, itemType);
            }
            return dictionary;
        }

        private static Type ItemType(Type type)
        {
            // A null or non-generic type gives null, so CanResolve answers false.
            if (type == null || !type.IsGenericType)
            {
                return null;
            }
            var definition = type.GetGenericTypeDefinition();
            var arguments = type.GetGenericArguments();
            return (definition == typeof(IDictionary<,>) || definition == typeof(IReadOnlyDictionary<,>)) && arguments[0] == typeof(string)
                ? arguments[1]
                : null;
        }
    }
}
