/*
 * Registers assignment components in the Windsor container: every prioritizer and filter class
 * found in this assembly by scanning, plus one assignment database per item type, with shares
 * keyed by long and elastic layers keyed by ElasticLayerId.
 */
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Castle.MicroKernel.SubSystems.Configuration;
using log4net;
using Uni.Core.Contract.GuestServices;
using Uni.Core.Interfaces;
using Uni.Core.Services;
using Ralrelia.Guest.LayeringService.Services;
using Ralrelia.Guest.LayeringService.Services.Assignments;
using Ralrelia.Guest.LayeringService.Services.Assignments.Interfaces;
using Ralrelia.Guest.LayeringService.Services.Assignments.Layers;

namespace Ralrelia.Guest.LayeringService.Installers
{
   using System.Diagnostics.CodeAnalysis;

   [ExcludeFromCodeCoverage]
   public class AssignmentsInstaller : IWindsorInstaller
   {
      public void Install(IWindsorContainer container, IConfigurationStore store)
      {
         // Prioritizers are exposed only under their IAssignmentPrioritizer<,> base interface,
         // while filters are exposed under every interface they implement, so
         // ElasticLayerOnDemandFilter can also be resolved as IElasticLayerOnDemandFilter.
         container.Register(
           Classes.FromThisAssembly().BasedOn(typeof(IAssignmentPrioritizer<,>)).WithServiceBase(),
           Classes.FromThisAssembly().BasedOn(typeof(IAssignmentFilter<,>)).WithServiceAllInterfaces(),

           Component.For<IAssignmentDatabase<ShareInfo>>().ImplementedBy<AssignmentDatabase<ShareInfo, ShareAssignment, long>>(),
           Component.For<IAssignmentDatabase<ElasticLayer>>().ImplementedBy<AssignmentDatabase<ElasticLayer, ElasticLayerAssignment, ElasticLayerId>>());
      }
   }
}
