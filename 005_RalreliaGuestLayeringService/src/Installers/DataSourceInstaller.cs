/*
 * Registers the data sources the layering service reads: scanned dependent and combined sources,
 * plus JSON file sources for layers, shares, machine associations and the user layer and share
 * assignment lists. File names are either fixed or read from ILayerSettingsService through a
 * delegate, and the overloads turn both forms into one JsonFileDataSource<T> registration.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Castle.MicroKernel.SubSystems.Configuration;
using Uni.Core.Contract.GuestServices;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.LayeringService.Services.Assignments;
using Ralrelia.Guest.LayeringService.Services.Assignments.Layers;

namespace Ralrelia.Guest.LayeringService.Installers
{
   using System.Diagnostics.CodeAnalysis;

   [ExcludeFromCodeCoverage]
   public class DataSourceInstaller : IWindsorInstaller
   {
      public void Install(IWindsorContainer container, IConfigurationStore store)
      {
         container.Register(
            Classes.FromThisAssembly().BasedOn(typeof(DependentDataSource<,>)).WithServiceAllInterfaces(),
            Classes.FromThisAssembly().BasedOn(typeof(CombinedDataSource<,>)).WithServiceAllInterfaces(),
            
            // Implements IDataSource<T>.
            JsonDataSourceComponent<LayerInfoFile>("Layers.json"),
            JsonDataSourceComponent<IList<UserLayerInfo>>(x => x.AssignmentFile),
            Component.For<IDataSource<IList<UserLayerInfo>>>().ImplementedBy<ObrotroPolicyElasticLayerAssignmentDataSource>(),
            JsonDataSourceComponent<ShareInfoFile>("Shares.json"),
            JsonDataSourceComponent<IList<ShareAssignment>>(x => x.ShareAssignmentFile),
            JsonDataSourceComponent<MachineAssociationFile>("MachineAssociations.json"));
      }

      private static ComponentRegistration<IDataSource<T>> JsonDataSourceComponent<T>()
      {
         return
            Component.For<IDataSource<T>>().ImplementedBy<JsonFileDataSource<T>>();
      }

      private static ComponentRegistration<IDataSource<T>> JsonDataSourceComponent<T>(Func<ILayerSettingsService, string> filename)
      {
         return
            JsonDataSourceComponent<T>()
               .DependsOn(Dependency.OnValue(filename.GetType(), filename));
      }

      private static ComponentRegistration<IDataSource<T>> JsonDataSourceComponent<T>(string filename)
      {
         // The fixed name is wrapped in a delegate that ignores the settings service, so
         // Shares.json stays Shares.json whatever the settings hold.
         return JsonDataSourceComponent<T>(x => filename);
      }
   }
}
