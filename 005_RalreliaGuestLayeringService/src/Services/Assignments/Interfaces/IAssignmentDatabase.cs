using System.Collections.Generic;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services.Assignments.Interfaces
{
    /// <summary>
    /// The items assigned to a user, directly, through the user's groups, the machine's groups or
    /// policy, filtered and in priority order.
    /// </summary>
    public interface IAssignmentDatabase<out TItem>
    {
        IEnumerable<TItem> GetItemsAssignedTo(IWindowsId user);
    }
}
