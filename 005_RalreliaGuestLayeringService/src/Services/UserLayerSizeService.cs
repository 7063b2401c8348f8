/*
 * Picks and validates the size of a new user layer disk. GetNewUserLayerSizeInBytes gathers two
 * optional limits, a folder quota and a group-based size from policy settings, and takes the
 * smaller one. Only when neither exists does it fall back to the configured default size. For a
 * folder created just before the call, the quota is polled every 500 ms for up to the configured
 * time. IsProposedUserLayerSizeValid checks a size against a 10 to 2010 GiB range.
 */
using System;
using System.Linq;
using System.Reflection;
using log4net;
using Uni.Core.Interfaces;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    internal class UserLayerSizeService : IUserLayerSizeService
    {
        /// <summary>
        /// Gap between quota queries while polling a just-created folder.
        /// </summary>
        public static readonly TimeSpan QuotaQueryInterval = TimeSpan.FromMilliseconds(500);

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly IQuotaService _quotaService;
        private readonly ILayerSettingsService _layerSettingsService;
        private readonly IExecutionService _executionService;

        public const ulong UserLayerSizeLimitInGbMin = 10;
        /// <summary>
        /// 10 * 2^30 = 10,737,418,240 bytes.
        /// </summary>
        public const ulong UserLayerSizeLimitInBytesMin = UserLayerSizeLimitInGbMin * 1024ul * 1024ul * 1024ul;
        public const ulong UserLayerSizeLimitInGbMax = 2010;
        /// <summary>
        /// 2010 * 2^30 = 2,158,221,066,240 bytes.
        /// </summary>
        public const ulong UserLayerSizeLimitInBytesMax = UserLayerSizeLimitInGbMax * 1024ul * 1024ul * 1024ul;

        public UserLayerSizeService(IQuotaService quotaService, IExecutionService executionService, ILayerSettingsService layerSettingsService)
        {
            _quotaService = quotaService;
            _executionService = executionService;
            _layerSettingsService = layerSettingsService;
        }

        public bool IsProposedUserLayerSizeValid(ulong proposedSize)
        {
            // Both bounds are inclusive, so exactly 10 GiB or exactly 2010 GiB is accepted.
            if (proposedSize < UserLayerSizeLimitInBytesMin || proposedSize > UserLayerSizeLimitInBytesMax)
                return false;
            return true;
        }

        public ulong GetNewUserLayerSizeInBytes(string uepDirectory, IWindowsId uId, bool directoryJustCreated)
        {
            var quotaLimit = AttemptToGetQuota(uepDirectory, directoryJustCreated);
            var userLayerLimit = AttemptToGetUserLayerSizeFromObrotroPolicy(uId);
            if (!quotaLimit.HasValue && !userLayerLimit.HasValue)
            {
                var defaultSize = GetDefaultLayerSizeInBytes();
                Log.InfoFormat("Using default user layer size {0} bytes.", defaultSize);
                return defaultSize;
            }

            // LINQ Min over nullable values skips nulls, so quota 50 GiB with no policy gives 50
            // GiB, and quota 50 with policy 30 gives 30. At least one value is set here, so .Value
            // is safe.
            var size = new[] { quotaLimit, userLayerLimit }.Min();
            Log.InfoFormat("Possible user layer sizes based on quota: {0} or Obrotro policy: {1}. Choosing {2}.",
                quotaLimit.HasValue ? $"{quotaLimit.Value}" : "not defined",
                userLayerLimit.HasValue ? $"{userLayerLimit.Value}" : "not defined",
                size);
            return size.Value;
        }

        private ulong GetDefaultLayerSizeInBytes()
        {
            // For example, a default of 30 gives 30 * 2^30 bytes; this value is not range-checked
            // here, and the caller checks it only for new disks.
            return (ulong)_layerSettingsService.DefaultUserLayerSizeInGb * UserLayerService.OneGbInBytes;
        }

        private ulong? AttemptToGetUserLayerSizeFromObrotroPolicy(IWindowsId uId)
        {
            try
            {
                var uplCustomizedSizeGb = _layerSettingsService.UplCustomizedUserLayerSizeInGb;
                var groups = _layerSettingsService.UplGroupsUsingCustomizedUserLayerSize;

                // Both the size and the group list must be set for the policy to apply.
                if (uplCustomizedSizeGb == null || groups == null)
                {
                    Log.Info("Obrotro policy for the user layer size is not defined. Exiting.");
                    return null;
                }

                // Group names match case-insensitively; a user with null Groups never matches.
                if (uId.Groups?.Intersect(groups, StringComparer.OrdinalIgnoreCase).Any() == true)
                {
                    Log.InfoFormat("Obrotro policy user layer size found {0} Gb", uplCustomizedSizeGb);
                    return (ulong)uplCustomizedSizeGb.Value * UserLayerService.OneGbInBytes;
                }
                Log.InfoFormat("Obrotro policy user layer size is not found for the user.");
                
            }
            catch (Exception e)
            {
                // Errors are logged and treated as no policy size, so sizing falls back to the
                // quota or the default.
                Log.ErrorFormat("Unexpected exception while getting the user layer size from Obrotro policy. Details {0}", e);
            }

            return null;
        }

        private ulong? AttemptToGetQuota(string directory, bool created)
        {
            try
            {
                // For an existing folder the quota is queried once. For a new one, queries repeat
                // until a quota appears or UseQuotaIfAvailable turns false, for QuotaQuerySleepMS
                // in total. With the setting off, null is returned without a query.
                return !created
                    ? ( _layerSettingsService.UseQuotaIfAvailable ? _quotaService.GetQuotaInBytesFor(directory) : null )
                    : _executionService.Repeat(() => _layerSettingsService.UseQuotaIfAvailable ? _quotaService.GetQuotaInBytesFor(directory) : null)
                        .Until(r => r != null || !_layerSettingsService.UseQuotaIfAvailable)
                        .Every(QuotaQueryInterval)
                        .For(TimeSpan.FromMilliseconds(_layerSettingsService.QuotaQuerySleepMS))
                        .Execute();
            }
            catch (TimeoutException)
            {
                // Polling that times out counts as no quota, not as a failure.
                return null;
            }
        }
    }
}
