/*
 * Works out which items a Windows user is assigned. It reads two data sources: an item dictionary
 * and an assignment lookup keyed by SID. It then gathers the assignments for the user's own SID,
 * the user's group SIDs, the machine's group SIDs and a fixed policy key. Assignments are merged
 * per item id with their sources OR-ed together, ordered by the prioritizer and passed through
 * each filter in turn, and the surviving items are returned. A data source failure becomes an
 * empty result, a recorded logon error or a rethrow, depending on its error category.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using Uni.Core.Base.Extensions;
using Uni.Core.Contract;
using Uni.Core.Contract.Results;
using Uni.Core.Handlers.Exceptions;
using Uni.Core.Interfaces;
using Uni.Core.Logging;
using Uni.Core.Resources;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.LayeringService.Resources;
using Ralrelia.Guest.LayeringService.Services.Assignments.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services.Assignments
{
    public class AssignmentDatabase<TItem, TAssignment, TId> : IAssignmentDatabase<TItem>
        where TItem : IHaveId<TId>
        where TAssignment : IAssignment<TId>
    {
        private static readonly ILog EventLog = LogManager.GetLogger($"Event.{MethodBase.GetCurrentMethod().DeclaringType}");
        private readonly ILog _log;
        private readonly IDataSource<IReadOnlyDictionary<TId, TItem>> _items;
        private readonly IDataSource<ILookup<string, TAssignment>> _assignments;
        private readonly IMachineIdentityService _machineIdentity;
        private readonly IAssignmentPrioritizer<TItem, TId> _prioritizer;
        private readonly IUserInfoService _userInfoService;
        private readonly List<IAssignmentFilter<TItem, TId>> _filters;

        public AssignmentDatabase(
            IDataSource<IReadOnlyDictionary<TId, TItem>> items,
            IDataSource<ILookup<string, TAssignment>> assignments,
            IMachineIdentityService machineIdentity,
            IAssignmentPrioritizer<TItem, TId> prioritizer,
            IEnumerable<IAssignmentFilter<TItem, TId>> filters,
            IUserInfoService userInfoService
            )
        {
            _items = items;
            _log = LogManager.GetLogger(GetType().PrettyFullName());
            _assignments = assignments;
            _machineIdentity = machineIdentity;
            _prioritizer = prioritizer;
            _userInfoService = userInfoService;
            // Filters run in ascending ExecutionOrderPreference; OrderBy is stable, so filters
            // with equal preference keep their injected order.
            _filters = filters.OrderBy(f => f.ExecutionOrderPreference).ToList();
        }

        public IEnumerable<TItem> GetItemsAssignedTo(IWindowsId user)
        {
            // Assignments are read first because the item read is required only when assignments
            // exist: an ItemNotFound error on items then rethrows, while with no assignments it
            // just yields null.
            var assignments = GetData(user, _assignments, false);
            var items = GetData(user, _items, assignments != null);
            // If either source fails softly, the result is empty rather than partial data.
            if (items == null || assignments == null)
            {
                return Enumerable.Empty<TItem>();
            }

            // order is significant as higher numbered SIDs may override the settings from lower numbered SIDs
            var sids = new[]
            {
                new
                {
                    Source = AssignmentSource.UserDirect,
                    Sids = Enumerable.Repeat(user.Sid, 1)
                },
                new
                {
                    Source = AssignmentSource.UserInherited,
                    Sids = user.GroupSids.AsEnumerable()
                },
                new
                {
                    Source = AssignmentSource.MachineInherited,
                    Sids = _machineIdentity.GetMachineGroupSids()
                },
                new
                {
                    Source = AssignmentSource.ObrotroPolicy,
                    Sids = Enumerable.Repeat("ObrotroPolicy", 1)
                }
            };

            // Each SID is looked up in the assignment lookup, which yields an empty sequence for
            // an unknown SID, and the results are grouped by item id with their sources OR-ed. For
            // example, item 4 assigned to the user SID and to one group SID becomes a single
            // aggregate with Sources UserDirect | UserInherited; an id missing from the item
            // dictionary gets a default Item.
            var aggregateAssignments = sids.SelectMany(sourcedSids => sourcedSids.Sids, (sourcedSids, sid) => new {sourcedSids, sid})
                .SelectMany(a => assignments[a.sid], (a, assignment) => new {a, assignment})
                .Select(a => new {a, sourcedAssignment = new {a.a.sourcedSids.Source, a.assignment}})
                .GroupBy(a => a.sourcedAssignment.assignment.ItemId, a => a.sourcedAssignment)
                .Select(assignedItem => new AggregateAssignment<TItem, TId>(
                    assignedItem.Key,
                    items.GetValueOrDefault(assignedItem.Key),
                    assignedItem.Aggregate(AssignmentSource.None, (s, a) => s | a.Source)))
                .ToList();

            _log.Debug(() => $"Assignments before filtering: {aggregateAssignments.ToDebugString()}");

            // Filters are chained so that each one receives the previous filter's output, starting
            // from the prioritized list; ToList forces any deferred filtering to run here.
            var filterAggregate = _filters
                .Aggregate(_prioritizer.Prioritize(aggregateAssignments),
                    (c, f) => f.ApplyTo(c))
                .Select(x => x.Item)
                .ToList();

            _log.Debug(() => $"Assignments after filtering: {filterAggregate.ToDebugString()}");
            return filterAggregate;
        }

        private T GetData<T>(IWindowsId user, IDataSource<T> source, bool required) where T : class
        {
            try
            {
                return source.GetData();
            }
            catch (GlobalizedErrorException<DirectoryNotFoundCategory> e)
            {
                // With UPL installed, a missing directory is quietly treated as no data; otherwise
                // the user's logon error is set.
                if (_machineIdentity.UplInstalled)
                {
                    return null;
                }
                _userInfoService.Get(user).LogonError = GlobalizedErrorException.Create(ErrorMessageId.UserLayerDirectoryNotFound, new ErrorCategory(), e, null).GetError();
                return null;
            }
            catch (GlobalizedErrorException<ItemNotFoundCategory> e)
            {
                if (required)
                {
                    EventLog.ErrorFormat(EventLogMessages.AssignmentsWithoutItemsError, e.CategoryData.Item);

                    throw;
                }
                return null;
            }
        }
    }
}
