/*
 * Orders assignments so that those carrying the UserDirect source flag come first. Within each
 * group, ElasticLayerId sorts them in descending order: the higher layer id comes first, then the
 * higher revision within a layer. For example, a user-direct (5,2) comes before a non-direct
 * (9,1).
 */
using System.Collections.Generic;
using System.Linq;
using Ralrelia.Guest.LayeringService.Services.Assignments.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services.Assignments.Layers
{
    public class ElasticLayerAssignmentPrioritizer : IAssignmentPrioritizer<ElasticLayer, ElasticLayerId>
    {
        public IEnumerable<AggregateAssignment<ElasticLayer, ElasticLayerId>> Prioritize(IEnumerable<AggregateAssignment<ElasticLayer, ElasticLayerId>> assignments)
        {
            return assignments
                .OrderByDescending(x => x.Sources.HasFlag(AssignmentSource.UserDirect))
                .ThenByDescending(x => x.ItemId);
        }
    }
}
