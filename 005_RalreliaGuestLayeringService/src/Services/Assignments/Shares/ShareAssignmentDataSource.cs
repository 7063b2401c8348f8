/*
 * Turns the raw list of share assignments into a lookup keyed by SID, adding one built-in
 * assignment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using Uni.Core.Contract.GuestServices;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services.Assignments.Shares
{
    public class ShareAssignmentDataSource : DependentDataSource<ILookup<string, ShareAssignment>, IList<ShareAssignment>>
    {
        public ShareAssignmentDataSource(IDataSource<IList<ShareAssignment>> source) : base(source)
        {
        }

        private static readonly string EveryoneSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null).ToString();

        /// <summary>
        /// Links the well-known world SID to share id ShareDataSource.DefaultId, which
        /// ShareDataSource gives to the split-off copy of the default share.
        /// </summary>
        internal static readonly ShareAssignment[] DefaultAssignments =
        {
            new ShareAssignment
            {
                Name = "Everyone",
                ShareId = ShareDataSource.DefaultId,
                Sid = EveryoneSid
            }
        };
        /// <summary>
        /// Keys use ordinal, case-insensitive comparison, so SIDs that differ only in letter case
        /// fall into one group.
        /// </summary>
        protected override ILookup<string, ShareAssignment> Translate(IList<ShareAssignment> source)
            => source.Concat(DefaultAssignments).ToLookup(x => x.Sid, StringComparer.OrdinalIgnoreCase);
    }
}
