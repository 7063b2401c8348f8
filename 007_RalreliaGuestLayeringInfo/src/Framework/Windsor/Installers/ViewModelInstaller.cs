/*
 * Registers every IViewModel in the given assemblies as a transient component, under its own type
 * and all its interfaces. Proxies add behaviour a class lacks. Classes without
 * INotifyPropertyChanged get it from NotifyPropertyChangedInterceptor. Classes with methods marked
 * CommandAttribute or RoutedCommandAttribute, but without ICommandProvider or
 * IRoutedCommandHandler, get that interface and the matching interceptor.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;

using Castle.Core;
using Castle.Core.Interceptor;
using Castle.Core.Internal;
using Castle.DynamicProxy;
using Castle.MicroKernel;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

using Ralrelia.Guest.LayeringInfo.Framework.Commanding;
using Ralrelia.Guest.LayeringInfo.Framework.Views.Interfaces;
using Ralrelia.Guest.LayeringInfo.Framework.Windsor.Interceptors;

namespace Ralrelia.Guest.LayeringInfo.Framework.Windsor.Installers
{
    [ExcludeFromCodeCoverage]
    public class ViewModelInstaller : IWindsorInstaller
    {
        private readonly Assembly[] _assemblies;

        public ViewModelInstaller(params Assembly[] assemblies)
        {
            _assemblies = assemblies;
        }

        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            foreach (var assembly in _assemblies)
            {
                // Registering all interfaces lets the view-model factory find a class by
                // IRootViewModel<T>. MessageBoxViewModel, for example, is found for both Exception
                // and ApplicationError.
                container.Register(Classes.FromAssembly(assembly)
                    .BasedOn(typeof(IViewModel))
                    .LifestyleTransient()
                    .WithServiceSelf()
                    .WithServiceAllInterfaces()
                    .ConfigureIf(c => !c.Implementation.GetInterfaces().Contains(typeof(INotifyPropertyChanged)),
                        c =>
                        {
                            c.Proxy.AdditionalInterfaces(typeof(INotifyPropertyChanged));
                            c.Interceptors<NotifyPropertyChangedInterceptor>();
                        })
                    .Configure(CommandInterface<ICommandProvider, CommandAttribute, CommandProviderInterceptor>)
                    .Configure(CommandInterface<IRoutedCommandHandler, RoutedCommandAttribute, RoutedCommandHandlerInterceptor>));
            }
        }

        /// <summary>
        /// Adds TInterface and TInterceptor to the proxy when the class lacks the interface and has
        /// at least one instance method, public or not, carrying TAttribute. Example: a view model
        /// with one private [Command] method and no ICommandProvider gets ICommandProvider through
        /// CommandProviderInterceptor. GetMethods does not return private methods declared in base
        /// classes, so attributes on those do not count.
        /// </summary>
        private void CommandInterface<TInterface, TAttribute, TInterceptor>(ComponentRegistration c)
            where TAttribute: Attribute, ICommandAttribute
            where TInterceptor : IInterceptor
        {
            if (c.Implementation.GetInterfaces().Contains(typeof(TInterface))
                || c.Implementation.GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).All(m => m.GetCustomAttribute<TAttribute>() == null))
            {
                return;
            }

            c.Proxy.AdditionalInterfaces(typeof(TInterface));
            c.Interceptors<TInterceptor>();
        }
    }
}
