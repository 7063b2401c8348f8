using System.Collections.Generic;
using Uni.Core.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services.Assignments.Interfaces
{
    /// <summary>
    /// One step of the assignment pipeline, run after the prioritizer in ExecutionOrderPreference
    /// order.
    /// </summary>
    public interface IAssignmentFilter<TItem, TId> where TItem : IHaveId<TId>
    {
        IEnumerable<AggregateAssignment<TItem, TId>> ApplyTo(IEnumerable<AggregateAssignment<TItem, TId>> assignments);

        ExecutionOrder ExecutionOrderPreference { get; }
    }
}
