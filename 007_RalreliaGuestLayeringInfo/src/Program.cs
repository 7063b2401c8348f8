/*
 * Entry point that sets up logging, builds the Castle Windsor container and runs the WPF
 * application resolved from it. Installers add the remote layering client, framework and task
 * components, then local services are registered by interface, and the container is published
 * through DI so code without constructor injection, such as view panels, can resolve from it. The
 * value App.Run returns becomes the process exit code.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using log4net;
using log4net.Config;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.Resolvers.SpecializedResolvers;
using Castle.Windsor;
using Uni.Core.Adapters.ioc;
using Uni.Core.Adapters.ioc.Castle;
using Uni.Core.Adapters.ioc.Castle.Extensions;
using Uni.Core.Base;
using Uni.Core.Installers;
using Uni.Core.Interfaces;
using Uni.Core.ResourceManagement;
using Uni.Core.ResourceManagement.Interfaces;
using Uni.Core.Resources;
using Uni.Core.Services;
using Uni.Core.Services.Win32Registry;
using Ralrelia.Guest.Core.Installers;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.LayeringInfo.Framework.Windsor.Installers;
using Ralrelia.Guest.LayeringInfo.Services;
using Ralrelia.Guest.LayeringInfo.Services.Interfaces;

namespace Ralrelia.Guest.LayeringInfo
{
  static class Program
  {
    private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

    [STAThread]
    public static int Main()
    {
      // Reads log4net settings from the application configuration, so it has to come before the
      // first log call below.
      XmlConfigurator.Configure();

      Log.InfoFormat("*** Ralrelia LayerInfo {0} has started. ***", UniAssemblyVersion.Get());

      // App.OnStartup passes its exit code to Shutdown, which Run then returns: 0 after a
      // successful verb, otherwise the failing exception's HResult.
      return ConfigureWindsor().Resolve<App>().Run();
    }

    private static WindsorContainer ConfigureWindsor()
    {
      var windsor = new WindsorContainer();

      windsor.Install(
        new RemoteLayeringClientInstaller(),
        new FrameworkInstaller(),
        new TaskInstaller()
        );

      // Lets components depend on arrays or collections of a service; the false argument keeps an
      // empty collection from satisfying such a dependency.
      windsor.Kernel.Resolver.AddSubResolver(new CollectionResolver(windsor.Kernel, false));

      // Registers the App and Commands roots and the local services; the ErrorMessageBuilder
      // receives the ErrorMessageStrings resource manager as a fixed value instead of resolving
      // one.
      windsor.Register(
        Component.For<App>(),
        Component.For<Commands>(),

        
        Component.For<IShellRunService>().ImplementedBy<ShellRunService>(),
        Component.For<ILogonService>().ImplementedBy<LogonService>(),
        Component.For<IDeliveryService>().ImplementedBy<DeliveryService>(),
        
        Component.For<IMarshal>().StaticallyImplementedBy(typeof(System.Runtime.InteropServices.Marshal)),
        Component.For<IRefreshShellService>().ImplementedBy<RefreshShellService>(),

        Component.For<ResourceConverter>().ImplementedBy<ErrorMessageStringsResourceConverter>(),
        Component.For<ResourceFormatter>().ImplementedBy<ResourceFormatter>(),

        Component.For<ICoreHelperService>().ImplementedBy<CoreHelperService>(),
        Component.For<IExecutionService>().ImplementedBy<ExecutionService>(),

        Component.For<IErrorMessageBuilder>()
          .ImplementedBy<ErrorMessageBuilder>()
          .DependsOn(Dependency.OnValue<System.Resources.ResourceManager>(ErrorMessageStrings.ResourceManager)),

        Component.For<IRegistryRoot>().ImplementedBy<RegistryRoot>(),

        Component.For<IFileService>().ImplementedBy(typeof (FileService)),
        
        Component.For<ILayerSettingsService>().ImplementedBy<LayerSettingsService>(),
        Component.For<IUserFontService>().ImplementedBy<UserFontService>()
        );
      // Publishes the container to the static DI facade only after every registration, so later
      // DI.Resolve calls, such as those in MessageWindowLayoutPanel, see the full set.
      DI.Initialize(new WindsorContainerAdapter(windsor));
      return windsor;
    }
  }
}
