/*
 * Orders share assignments by descending item priority.
 */
using System.Collections.Generic;
using System.Linq;
using Uni.Core.Contract.GuestServices;
using Ralrelia.Guest.LayeringService.Services.Assignments.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services.Assignments.Shares
{
    public class SharePrioritizer : IAssignmentPrioritizer<ShareInfo, long>
    {
        public IEnumerable<AggregateAssignment<ShareInfo, long>> Prioritize(IEnumerable<AggregateAssignment<ShareInfo, long>> assignments)
        {
            // Null items count as int.MinValue and sort last; the sort is stable, so equal
            // priorities keep their incoming order.
            var aggregateAssignments = assignments.OrderByDescending(a => a.Item != null ? a.Item.Priority : int.MinValue);

            return aggregateAssignments;
        }
    }
}
