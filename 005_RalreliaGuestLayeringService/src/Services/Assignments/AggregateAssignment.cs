/*
 * Pairs an item id with its item, which may be absent, and the OR-ed set of sources through which
 * that item was assigned.
 */
using Uni.Core.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services.Assignments
{
  public class AggregateAssignment<TItem, TId>
    where TItem : IHaveId<TId>
  {
    public AggregateAssignment(TId itemId, TItem item, AssignmentSource sources)
    {
      ItemId = itemId;
      Item = item;
      Sources = sources;
    }

    public TId ItemId { get; private set; }
    public TItem Item { get; private set; }
    public AssignmentSource Sources { get; private set; }
  }
}
