/*
 * Filters elastic layer assignments by on-demand status, counting a CompositingPhase of MaxValue
 * as on-demand. By default on-demand layers are removed. While a scope returned by Activate is
 * open, the ids it stored in the call context under ContextKey are the only layers kept, and each
 * must be on-demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using Uni.Core.Base;
using Uni.Core.Base.Extensions;
using Uni.Core.Interfaces;
using Ralrelia.Guest.LayeringService.Services.Assignments.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services.Assignments.Layers
{
   /// <summary>
   /// Filters layer assignments down to the one or more layers that are to be composited on-demand on the jump host.
   /// </summary>
   public class ElasticLayerOnDemandFilter : IAssignmentFilter<ElasticLayer, ElasticLayerId>, IElasticLayerOnDemandFilter
   {
      private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

      internal static readonly string ContextKey = typeof(ElasticLayerOnDemandFilter).FullName;

      private readonly ICallContext _callContext;

      public ElasticLayerOnDemandFilter(ICallContext callContext)
      {
         _callContext = callContext;
      }

      public IEnumerable<AggregateAssignment<ElasticLayer, ElasticLayerId>> ApplyTo(IEnumerable<AggregateAssignment<ElasticLayer, ElasticLayerId>> assignments)
      {
         var current = Current;
         Log.InfoFormat(current == null ? "Filtering all OnDemand layers" : "Allowing only OnDemand layers: {0}", current?.ToStringWithSeparator());

         if (current == null)
         {
            // Layers with a null Item pass, since a null phase differs from MaxValue; given layer
            // A at MaxValue and layer C at another phase, only C survives.
            return assignments.Where(x => x.Item?.CompositingPhase != Uni.Core.Contract.GuestServices.CompositingPhase.MaxValue);
         }
         else
         {
            // Null items are dropped here; with ids [A], and layers A and B both at MaxValue, only
            // A survives.
            return assignments.Where(x => x.Item?.CompositingPhase == Uni.Core.Contract.GuestServices.CompositingPhase.MaxValue && current.Contains(x.ItemId));
         }
      }

      public ExecutionOrder ExecutionOrderPreference => ExecutionOrder.Indifferent;

      public IDisposable Activate(IEnumerable<ElasticLayerId> ids)
      {
         // Activations do not nest: a second one in the same context throws instead of replacing
         // the first.
         if (Current != null)
         {
            throw new InvalidOperationException("There is already an OnDemand layer activation on this thread.");
         }

         // The list is materialised once so the stored list and the one given to EndActivation are
         // the same instance.
         var elasticLayerIds = ids.ToList();
         Current = elasticLayerIds;

         return ScopedAction.Create(elasticLayerIds, EndActivation);
      }

      private IReadOnlyList<ElasticLayerId> Current
      {
         get
         {
            return _callContext.LogicalGetData(ContextKey) as IReadOnlyList<ElasticLayerId>;
         }
         set
         {
            _callContext.LogicalSetData(ContextKey, value);
         }
      }

      private void EndActivation(IReadOnlyList<ElasticLayerId> elasticLayerIds)
      {
         // The reference comparison rejects ending the scope from a context whose stored list is
         // missing or is a different instance.
         if(ReferenceEquals(Current, elasticLayerIds) == false)
         {
            throw new InvalidOperationException("An OnDemand layer activation must be ended from the same thread from which it started.");
         }

         _callContext.FreeNamedDataSlot(ContextKey);
      }
   }
}
