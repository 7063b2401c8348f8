/*
 * Registers the framework's services in a Windsor container. It puts WPF static classes such as
 * MessageBox, Imaging, Clipboard and PresentationSource behind interfaces, and adds a
 * native-method component with its interceptor. It also registers the view manager, typed
 * factories for views and view models, and the interceptors and command extractor used by
 * view-model proxies. It finishes by scanning its own assembly for view models and views.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;

using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.Windsor;

using Uni.Core.Adapters.ioc.Castle.Extensions;

using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.LayeringInfo.Framework.Commanding;
using Ralrelia.Guest.LayeringInfo.Framework.Services;
using Ralrelia.Guest.LayeringInfo.Framework.Views;
using Ralrelia.Guest.LayeringInfo.Framework.Views.Interfaces;
using Ralrelia.Guest.LayeringInfo.Framework.Windsor.Interceptors;
using Ralrelia.Guest.LayeringInfo.Framework.Windsor.TypedFactorySelectors;

namespace Ralrelia.Guest.LayeringInfo.Framework.Windsor.Installers
{
    [ExcludeFromCodeCoverage]
    public class FrameworkInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            // The facility is added only when it is missing, so this installer can run on a
            // container that already has it. Windsor rejects registering the same facility type
            // twice.
            if (!container.Kernel.GetFacilities().OfType<TypedFactoryFacility>().Any())
            {
                container.AddFacility<TypedFactoryFacility>();
            }

            container.Register(
                Component.For<IMessageBoxService>().StaticallyImplementedBy(typeof(MessageBox)),
                Component.For<IImagingService>().StaticallyImplementedBy(typeof(Imaging)),

                Component.For<NativeMethodInterceptor>().ImplementedBy<NativeMethodInterceptor>(),
                Component.For<ILayerInfoNativeMethods>().Interceptors<NativeMethodInterceptor>().StaticallyImplementedBy(typeof(LayerInfoNativeMethods)),
                Component.For<IViewManager>().ImplementedBy<ViewManager>(),
                Component.For<IViewFactory>().AsFactory(new SelectorByTypeAndCategory(typeof(IRootView<>))),

                Component.For<IRootViewModelFactory>().AsFactory(new SelectorByCategory()),
                Component.For<WindowRootViewInterceptor>().LifestyleTransient(),
                Component.For<NotifyPropertyChangedInterceptor>().LifestyleTransient(),

                Component.For(typeof(ICommandExtractor<>)).ImplementedBy(typeof(CommandExtractor<>)),
                Component.For<CommandProviderInterceptor>(),
                Component.For<RoutedCommandHandlerInterceptor>(),

                Component.For<IClipboardService>().StaticallyImplementedBy(typeof(Clipboard)),
                Component.For<IPresentationSourceService>().StaticallyImplementedBy(typeof(PresentationSource)));

            var assembly = typeof(FrameworkInstaller).Assembly;

            // Views and view models are scanned only from this assembly.
            container.Install(new ViewModelInstaller(assembly), new ViewInstaller(assembly));
        }
    }
}
