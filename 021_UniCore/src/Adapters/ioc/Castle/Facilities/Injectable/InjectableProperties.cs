using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using global::Castle.Core;
using global::Castle.MicroKernel;
using global::Castle.MicroKernel.ComponentActivator;
using global::Castle.MicroKernel.Context;
using global::Castle.MicroKernel.ModelBuilder;
using Uni.Core.Adapters.ioc.Castle.Facilities.PropertyInjection;
using Uni.Core.Attributes;
using Uni.Core.Base.Extensions;

namespace Uni.Core.Adapters.ioc.Castle.Facilities.Injectable
{
    /// <summary>
    /// Gives a component with [Injected] properties an activator that fills them.
    /// </summary>
    internal class InjectablePropertiesContributor : IContributeComponentModelConstruction
    {
        /// <summary>
        /// The activator reads this entry back as List&lt;PropertyInfo&gt;, so it must stay a List.
        /// </summary>
        internal const string Key = "Uni.Core.InjectedProperties";

        public void ProcessModel(IKernel kernel, ComponentModel model)
        {
            // DeclaredOnly on each type of GetAncestry lists each property once. Private
            // properties of base types are included.
            var properties = model.Implementation.GetAncestry()
                .SelectMany(t => t.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(p => p.Get<InjectedAttribute>() != null)
                .ToList();
            // This leaves the model alone when there is nothing to inject or another activator is
            // already set.
            if (properties.Count == 0 || model.CustomComponentActivator != null)
            {
                return;
            }
            model.ExtendedProperties[Key] = properties;
            model.CustomComponentActivator = typeof(InjectingComponentActivator);
        }
    }

    internal class InjectingComponentActivator : DefaultComponentActivator
    {
        public InjectingComponentActivator(ComponentModel model, IKernelInternal kernel, ComponentInstanceDelegate onCreation, ComponentInstanceDelegate onDestruction)
            : base(model, kernel, onCreation, onDestruction)
        {
        }

        /// <summary>
        /// Base injection runs first. Only properties still null after it and after the constructor
        /// are filled.
        /// </summary>
        protected override void SetUpProperties(object instance, CreationContext context)
        {
            base.SetUpProperties(instance, context);
            foreach (var property in (List<PropertyInfo>)Model.ExtendedProperties[InjectablePropertiesContributor.Key])
            {
                if (property.GetValue(instance) == null)
                {
                    // The third argument marks the dependency as not optional.
                    var dependency = new DependencyModel(property.Name, property.PropertyType, false);
                    property.SetValue(instance, Kernel.Resolver.Resolve(context, context.Handler, Model, dependency));
                }
            }
        }
    }
}
