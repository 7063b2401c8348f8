/*
 * Builds the share dictionary, keyed by share id, from a share info file, expanding a share marked
 * default into two entries before indexing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using Uni.Core.Base.Extensions;
using Uni.Core.Contract.GuestServices;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services.Assignments.Shares
{
    public class ShareDataSource : DependentDataSource<IReadOnlyDictionary<long, ShareInfo>, ShareInfoFile>
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public const long DefaultId = -1;

        public ShareDataSource(IDataSource<ShareInfoFile> source) : base(source)
        {
        }

        /// <summary>
        /// ToDictionary throws on a repeated Id, so DistinctKey runs on the expanded sequence
        /// first.
        /// </summary>
        protected override IReadOnlyDictionary<long, ShareInfo> Translate(ShareInfoFile source) => source.Shares
            .SelectMany(SplitIfDefault)
            .DistinctKey(s => s.Id)
            .ToDictionary(s => s.Id);

        private IEnumerable<ShareInfo> SplitIfDefault(ShareInfo info)
        {
            if (!info.IsDefault)
            {
                return Enumerable.Repeat(info, 1);
            }

            Log.InfoFormat("Splitting default share {0}({1})", info.Name, info.Id);

            // For a default share with id 7, the result holds share 7, now marked not default, and
            // a clone with id -1 and the lowest possible priority, which SharePrioritizer places
            // no earlier than any other share.
            var readOnlyShareInfo = info.Clone();
            readOnlyShareInfo.Id = DefaultId;
            readOnlyShareInfo.Priority = int.MinValue;
            info.IsDefault = false;
            return new[]{info, readOnlyShareInfo};
        }
    }
}
