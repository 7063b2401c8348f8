/*
 * Removes assignments whose Item is null, meaning the (layer, revision) key matched no known layer
 * revision. A warning with the layer id and revision is written for each one removed. The filter
 * is lazy, so the warnings appear as the result is enumerated, once per enumeration. It asks to
 * run last.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using Ralrelia.Guest.LayeringService.Resources;
using Ralrelia.Guest.LayeringService.Services.Assignments.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services.Assignments.Layers
{
    public class ElasticLayerAssignmentNullFilter : IAssignmentFilter<ElasticLayer, ElasticLayerId>
    {
        /// <summary>
        /// The "Event." prefix gives this logger a name separate from the class's own logger.
        /// </summary>
        private static readonly ILog EventLog = LogManager.GetLogger("Event." + MethodBase.GetCurrentMethod().DeclaringType?.ToString());

        public IEnumerable<AggregateAssignment<ElasticLayer, ElasticLayerId>> ApplyTo(IEnumerable<AggregateAssignment<ElasticLayer, ElasticLayerId>> assignments)
        {
            return assignments.Where(this.ItemIsNotNull);
        }

        public ExecutionOrder ExecutionOrderPreference => ExecutionOrder.Last;

        private bool ItemIsNotNull(AggregateAssignment<ElasticLayer, ElasticLayerId> assignment)
        {
            // The assignment itself must not be null. Only its Item is tested here.
            if (assignment.Item == null)
            {
                EventLog.WarnFormat(EventLogMessages.MissingLayerRevisionsWarning, assignment.ItemId.LayerId, assignment.ItemId.RevisionNumber);
                return false;
            }

            return true;
        }
    }
}
