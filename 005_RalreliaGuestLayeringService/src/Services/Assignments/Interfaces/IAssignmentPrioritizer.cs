/*
 * Declares the ordering step of the assignment pipeline: its one method takes the aggregated
 * assignments of items and yields them reordered.
 */
using System.Collections.Generic;
using Uni.Core.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services.Assignments.Interfaces
{
    /// <summary>
    /// Orders the assignments, highest priority first.
    /// </summary>
    public interface IAssignmentPrioritizer<TItem, TId> where TItem : IHaveId<TId>
    {
        IEnumerable<AggregateAssignment<TItem, TId>> Prioritize(IEnumerable<AggregateAssignment<TItem, TId>> assignments);
    }
}
