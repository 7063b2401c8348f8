/*
 * Collects COM-imported interfaces from assemblies, keyed by their GUID, and registers an
 * interceptor that is handed that map. AddTypesFrom can be called repeatedly and chained. Each
 * assembly is scanned at most once, and every interface that carries ComImportAttribute is
 * recorded. Init reads the proxy generator out of the kernel's proxy factory through reflection.
 * It then registers a transient fallback stack and the ScopedComObjectInterceptor, passing the
 * interceptor that stack, the GUID map and the generator.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

using Castle.DynamicProxy;
using Castle.MicroKernel;
using Castle.MicroKernel.Facilities;
using Castle.MicroKernel.Registration;
using Castle.Windsor;

using Uni.Core.Base.Extensions;
using Uni.Core.Services;

namespace Ralrelia.Guest.Core.Facilities.ComObject
{
    [ExcludeFromCodeCoverage]
    public class ComObjectFacility : AbstractFacility
    {
        /// <summary>
        /// Maps an interface GUID to its type; when a later interface has the same GUID, it
        /// replaces the earlier entry.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, Type> _comTypes = new ConcurrentDictionary<Guid, Type>();
        /// <summary>
        /// Set of assemblies already scanned; TryAdd returns false for a repeat, so that assembly
        /// is filtered out.
        /// </summary>
        private readonly ConcurrentDictionary<Assembly, Assembly> _processedAssemblies = new ConcurrentDictionary<Assembly, Assembly>();

        public ComObjectFacility AddTypesFrom(params Assembly[] assemblies)
        {
            // The query is lazy, so TryAdd marks an assembly as processed only when the foreach
            // below enumerates it.
            var newTypes = assemblies.Where(a=>_processedAssemblies.TryAdd(a, a)).SelectMany(a => a.GetTypes()).Where(t => t.IsInterface && t.GetCustomAttribute<ComImportAttribute>() != null);
            foreach (var type in newTypes)
            {
                _comTypes[type.GUID] = type;
            }

            return this;
        }

        protected override void Init()
        {
            // Searches the proxy factory's type and the types GetAncestry returns for the first
            // field whose type implements IProxyGenerator. DeclaredOnly with NonPublic is what
            // exposes private fields declared on base types. First throws if no such field exists.
            var generator = Kernel.ProxyFactory.GetType().GetAncestry()
                .SelectMany(t => t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                .First(f => typeof(IProxyGenerator).IsAssignableFrom(f.FieldType))
                .GetValue(Kernel.ProxyFactory);

            // A name unique to this facility, so the interceptor can be pinned to this stack by
            // name.
            var fallbackStackComponentName = typeof(ConcurrentStack<object>).FullName + "@ComObjectFacility";
            // IsFallback lets any other ConcurrentStack<object> registration win general
            // resolution, while the interceptor still receives this named transient stack.
            Kernel.Register(
                Component.For<ConcurrentStack<object>>().LifestyleTransient().Named(fallbackStackComponentName).IsFallback(),
                Component.For<ScopedComObjectInterceptor>().LifestyleTransient()
                    .DependsOn(Dependency.OnComponent(typeof(ConcurrentStack<object>), fallbackStackComponentName), Dependency.OnValue<IReadOnlyDictionary<Guid, Type>>(_comTypes), Dependency.OnValue<IProxyGenerator>(generator))
            );
        }
    }
}
