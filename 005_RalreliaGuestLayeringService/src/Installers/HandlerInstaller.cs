using System;
using System.Linq;
using System.Reflection;
using Castle.Facilities.TypedFactory;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using log4net;
using Uni.Core;
using Uni.Core.Handlers;
using Uni.Core.Handlers.Interfaces;
using Uni.Core.Interfaces;
using Uni.Core.Services;


namespace Ralrelia.Guest.LayeringService.Installers
{
   using System.Diagnostics.CodeAnalysis;

   /// <summary>
   /// Used to register command and query handlers into the IoC
   /// container.
   /// </summary>
   [ExcludeFromCodeCoverage]
   public class HandlerInstaller : IWindsorInstaller
   {
      private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

      #region IWindsorInstaller Members

      /// <summary>
      /// Use the following command to install this installer into the container.
      /// 
      /// container.Install(FromAssembly.Containing(typeof(HandlerInstaller)));
      /// </summary>
      /// <param name="container"></param>
      /// <param name="store"></param>
      public void Install(IWindsorContainer container, IConfigurationStore store)
      {
         Log.Info("Installing Command/Query Handlers");

         // Register the factory facility if not found.  This will also enable 
         // us to resolve IHandlers directly.
         if (container.Kernel.GetFacilities().OfType<TypedFactoryFacility>().Any() == false)
         {
            // AsFactory below needs this facility, so it must be added before those registrations.
            container.AddFacility<TypedFactoryFacility>();
         }

         try
         {
            // Register framework components
            container.Register(
               Component.For<ICommandHandlerFactory>().AsFactory(),
               Component.For<IQueryHandlerFactory>().AsFactory(),
               Component.For<ICommandDispatcher>().ImplementedBy<CommandDispatcher>().LifeStyle.Singleton,
               Component.For<IQueryDispatcher>().ImplementedBy<QueryDispatcher>().LifeStyle.Singleton,
               Component.For<ISystemErrorTranslator>().ImplementedBy<SystemErrorTranslator>().LifeStyle.Singleton,
               Component.For<IHandlerHelper>().ImplementedBy<HandlerHelper>().LifeStyle.Singleton
            );

            // Register the common handlers contained "in this assembly".
            container.Register(
               Classes.FromThisAssembly()
                  .BasedOn<IHandler>()
                  .LifestyleTransient().WithService.FromInterface());
         }
         catch (Exception ex)
         {
            // The failure is logged and then rethrown, so container setup still stops at this
            // point.
            Log.ErrorFormat("Failed to install command/query handlers. {0}", ex);
            throw;
         }
      }

      #endregion
   }
}
