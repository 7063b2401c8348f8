/*
 * Registers views from the given assemblies as transient components. Classes based on IRootView<>
 * are registered under that interface. Window subclasses that implement IWindowedView<> but not
 * IRootView are proxied so that calls through IRootView and IRootView<T> reach
 * WindowRootViewInterceptor.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Windows;

using Castle.MicroKernel.Registration;
using Castle.Windsor;

using Ralrelia.Guest.LayeringInfo.Framework.Views;
using Ralrelia.Guest.LayeringInfo.Framework.Views.Interfaces;
using Ralrelia.Guest.LayeringInfo.Framework.Windsor.Interceptors;

namespace Ralrelia.Guest.LayeringInfo.Framework.Windsor.Installers
{
    [ExcludeFromCodeCoverage]
    public class ViewInstaller : IWindsorInstaller
    {
        private readonly Assembly[] _assemblies;

        public ViewInstaller(params Assembly[] assemblies)
        {
            _assemblies = assemblies;
        }

        public void Install(IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            // Each assembly is scanned on its own, and an empty array registers nothing.
            foreach (var assembly in _assemblies)
            {
                container.Register(
                    Classes.FromAssembly(assembly)
                        .BasedOn(typeof(IRootView<>))
                        .LifestyleTransient()
                        .WithServiceFromInterface(),

                    Classes.FromAssembly(assembly)
                        .BasedOn(typeof(IWindowedView<>))
                        .If(t => typeof(Window).IsAssignableFrom(t) && !t.GetInterfaces().Contains(typeof(IRootView)))
                        .LifestyleTransient()
                        .WithServiceBase()
                        .Configure(c =>
                        {
                            // Example: MainWindow : Window, IWindowedView<MainViewModel> yields
                            // IRootView<MainViewModel>. Only the first IWindowedView<> interface
                            // found is used.
                            var rootViewType = typeof(IRootView<>).MakeGenericType(c.Implementation.GetInterfaces().First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IWindowedView<>)).GenericTypeArguments[0]);
                            // The forward lets IRootView<T> resolve to this window. The proxy adds
                            // IRootView and IRootView<T>, which the window does not implement
                            // itself, and the interceptor serves their members.
                            c.Forward(rootViewType);
                            c.Proxy.AdditionalInterfaces(typeof(IRootView), rootViewType);
                            c.Interceptors<WindowRootViewInterceptor>();
                        }));
            }
        }
    }
}
