/*
 * Drops share assignments whose item did not resolve, writing an event log error with the missing
 * share id for each one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using Uni.Core.Contract.GuestServices;
using Ralrelia.Guest.LayeringService.Resources;
using Ralrelia.Guest.LayeringService.Services.Assignments.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services.Assignments.Shares
{
    public class NullShareFilter : IAssignmentFilter<ShareInfo, long>
    {
        private static readonly ILog EventLog = LogManager.GetLogger($"Event.{MethodBase.GetCurrentMethod().DeclaringType}");

        public IEnumerable<AggregateAssignment<ShareInfo, long>> ApplyTo(IEnumerable<AggregateAssignment<ShareInfo, long>> assignments)
        {
            // Where is deferred, so the check and its logging happen only when the caller
            // enumerates the result, once per enumeration.
            var items = assignments.Where(ItemIsNotNull);
            return items;
        }

        private bool ItemIsNotNull(AggregateAssignment<ShareInfo, long> assignment)
        {
            if (assignment.Item == null)
            {
                EventLog.ErrorFormat(EventLogMessages.MissingUserLayerShare, assignment.ItemId);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Indifferent lets the database place this filter wherever its ordering by preference puts
        /// it.
        /// </summary>
        public ExecutionOrder ExecutionOrderPreference => ExecutionOrder.Indifferent;
    }
}
