/*
 * Returns a folder's byte limit when GetDiskFreeSpaceEx shows the caller's free space differing
 * from the volume's free space. It returns null when quota use is turned off or there is no such
 * difference.
 */
using System;
using System.Reflection;
using log4net;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.Core.Services;

namespace Ralrelia.Guest.LayeringService.Services
{
    /// <summary>
    /// Is a quota set for a particular folder based on an ACL
    /// </summary>
    public class QuotaService : IQuotaService
    {
        private readonly INativeMethods _nativeMethods;
        private readonly ILayerSettingsService _layerSettingsService;
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public QuotaService(INativeMethods nativeMethods, ILayerSettingsService layerSettingsService)
        {
            _nativeMethods = nativeMethods;
            _layerSettingsService = layerSettingsService;
        }

        public ulong? GetQuotaInBytesFor(string directory)
        {
            // Null and empty strings both raise ArgumentNullException.
            if (string.IsNullOrEmpty(directory))
            {
                throw new ArgumentNullException("directory");
            }

            if (!_layerSettingsService.UseQuotaIfAvailable)
            {
                Log.InfoFormat("Use of Quota is disabled.");
                return null;
            }
            ulong freeBytesForCaller;
            ulong totalBytes;
            ulong totalFreeBytes;
            var writeErrorCode = _nativeMethods.GetDiskFreeSpaceEx(directory, out freeBytesForCaller, out totalBytes,
                out totalFreeBytes);
            // A nonzero return is treated as a Win32 error code and reported along with the
            // directory.
            if (writeErrorCode != 0)
            {
                NativeMethodLogger.LogWin32ErrorAndThrow(writeErrorCode, "Unable to get Free space for {0}",
                    directory);
            }
            // When the caller's free bytes differ from the volume's free bytes, a per-user limit
            // applies, and totalBytes is then the caller's total. Example: caller free 2 GB
            // against disk free 50 GB means a quota, and the caller's total is returned.
            var hasQuota = !(freeBytesForCaller == totalFreeBytes);
            Log.InfoFormat("Has Quota: {0}: User Free: {1}  User Total: {2}  Disk Free: {3}", hasQuota,
                freeBytesForCaller, totalBytes, totalFreeBytes);
            return hasQuota ? totalBytes : (ulong?)null;
        }
    }
}
