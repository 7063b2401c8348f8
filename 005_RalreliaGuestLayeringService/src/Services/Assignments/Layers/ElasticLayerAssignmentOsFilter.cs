using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.LayeringService.Resources;
using Ralrelia.Guest.LayeringService.Services.Assignments.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services.Assignments.Layers
{
    /// <summary>
    /// Drops assignments for layers built for an operating system layer other than this machine's
    /// image.
    /// </summary>
    public class ElasticLayerAssignmentOsFilter : IAssignmentFilter<ElasticLayer, ElasticLayerId>
    {
        private static readonly ILog EventLog = LogManager.GetLogger("Event." + MethodBase.GetCurrentMethod().DeclaringType?.ToString());

        private readonly IMachineIdentityService _machineIdentityService;

        public ElasticLayerAssignmentOsFilter(IMachineIdentityService machineIdentityService)
        {
            _machineIdentityService = machineIdentityService;
        }

        public IEnumerable<AggregateAssignment<ElasticLayer, ElasticLayerId>> ApplyTo(IEnumerable<AggregateAssignment<ElasticLayer, ElasticLayerId>> assignments)
        {
            return assignments.Where(this.OsLayerMatches);
        }

        public ExecutionOrder ExecutionOrderPreference => ExecutionOrder.Indifferent;

        private bool OsLayerMatches(AggregateAssignment<ElasticLayer, ElasticLayerId> assignment)
        {
            // Handle the NULL case because it is acceptable (so we allow) and right now the sorting doesn't seem to be guaranteed to put 
            //   the NULL entries at the end.  We log in the null filter if null entries are found in the data set.
            if (assignment.Item == null)
            {
                return true;
            }
            
            if (!assignment.Item.OsLayerGuid.HasValue && !assignment.Item.OsLayerId.HasValue)
            {
                // Log the fact that we found an assignment with no OsLayerId and no OsLayerGuid
                // We return true because we don't know what the intention is for that assignment
                EventLog.InfoFormat(EventLogMessages.AssignmentWithOsSwitching, assignment.ItemId.LayerId, assignment.ItemId.RevisionNumber);
                return true;
            }

            // The Guid takes precedence: when present, OsLayerId is ignored even if set.
            if (assignment.Item.OsLayerGuid.HasValue)
            {
                if (assignment.Item.OsLayerGuid == _machineIdentityService.ImageInfo.OsLayerGuid)
                {
                    return true;
                }
            }
            else
            {
                // Reached only when the Guid is absent and OsLayerId is set.
                if (assignment.Item.OsLayerId == _machineIdentityService.ImageInfo.OsLayerId)
                {
                    return true;
                }
            }

            // Reached when the layer names an OS layer and it differs from the image's.
            EventLog.InfoFormat(EventLogMessages.AssignmentWithDifferentOsLayer, assignment.ItemId.LayerId, assignment.ItemId.RevisionNumber);
            return false;
        }
    }
}
