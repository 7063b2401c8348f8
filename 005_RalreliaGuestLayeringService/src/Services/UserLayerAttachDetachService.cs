/*
 * Attaches and detaches a per-user layer virtual disk for a session, and grows it when the
 * configured size increases. OpenAttachUserDiskVdi makes sure the disk file exists and opens it
 * through OpenUserDiskCommon. That open retries lock and sharing errors and leaves a logon
 * diagnostic file beside the disk. It then expands an existing disk and runs AttachUserDiskCommon,
 * which attaches the disk in a transaction and passes the volume through metadata, repair,
 * post-mount, driver, search, service and counter steps before committing. DetachUserDiskVdi
 * optionally optimizes the volumes, detaches the disk, and compacts it only when optimization
 * succeeded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Castle.Facilities.WcfIntegration;
using Uni.Core.Adapters.ioc.Castle.Attributes;
using Uni.Core.Contract.Results;
using Uni.Core.Contract.Results.Interfaces;
using Uni.Core.Handlers.Exceptions;
using Uni.Core.Interfaces;
using Uni.Core.ResourceManagement.Interfaces;
using Uni.Core.Services;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.VirtualDisks;
using Ralrelia.Guest.Core.Utilities;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.LayeringService.Services.OemDrivers;
using Uni.Core.Resources;
using Uni.Core.ResourceManagement;
using Ralrelia.Guest.LayeringService.Resources;

namespace Ralrelia.Guest.LayeringService.Services
{
    /// <summary>
    /// Every collaborator is injected and held in a readonly field, and the class keeps no per-call
    /// state. Each public method therefore works only from its arguments and these services.
    /// </summary>
    public class UserLayerAttachDetachService : IUserLayerAttachDetachService
    {
        private readonly IUserInfoService _userInfoService;
        private readonly IUserLayerService _userLayerService;
        private readonly ICoreHelperService _coreHelperService;
        private readonly IFileService _filePassthrough;
        private readonly IVirtualDiskService _virtualDiskService;

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Uses the same type name as Log with an "Event." prefix, giving warnings such as the
        /// failed-load message in SaveLogonError a separate logger name.
        /// </summary>
        private static readonly log4net.ILog EventLog = log4net.LogManager.GetLogger("Event." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly IUserLayerMetadataService _userLayerMetadataService;
        private readonly IUserLayerPostMountService _userLayerPostMountService;
        private readonly ILayerSettingsService _layerSettingsService;
        private readonly IUserLayerRepairService _userLayerRepairService;
        private readonly IUserLayerUpdateService _userLayerUpdateService;
        private readonly IWindowsSearchIndexService _windowsSearchIndexService;
        private readonly IUserLayerExpandService _userLayerExpandService;
        private readonly IUserServicesService _userServicesService;
        private readonly IUserLayerProfileCompatService _userLayerProfileCompatService;
        private readonly IStaleUserProfileDisableService _staleUserProfileDisableService;
        private readonly IPerfMonService _perfMonService;
        private readonly IOemDriverConflictService _oemDriverConflictService;
        private readonly IVirtualDiskOptimizationService _virtualDiskOptimizationService;
        /// <summary>
        /// Total time to keep retrying a locked disk open, and the pause between tries;
        /// OpenUserDiskCommon derives its attempt limit from both.
        /// </summary>
        private readonly Int32 _retryFileLockTimeInSec;
        private readonly Int32 _secsBetweenRetries;

        /// <summary>
        /// Both retry settings come from app settings, with defaults of 120 and 30 seconds.
        /// SecsBetweenRetries must not be zero, because it is used as a divisor.
        /// </summary>
        public UserLayerAttachDetachService(
            [UseAppSetting("RetryFileLockTimeInSec", Default = "120")] Int32 retryFileLockTimeInSec,
            [UseAppSetting("SecsBetweenRetries", Default = "30")] Int32 secsBetweenRetries,
            IUserLayerService userLayerService,
            IUserInfoService userInfoService,
            ICoreHelperService coreHelperService,
            IFileService filePassthrough,
            IVirtualDiskService virtualDiskService,
            IUserLayerPostMountService userLayerPostMount,          
            IUserLayerMetadataService userLayerMetadataService,
            ILayerSettingsService layerSettingsService,
            IUserLayerRepairService userLayerRepairService,
            IUserLayerUpdateService  userLayerUpdateService,
            IWindowsSearchIndexService windowsSearchIndexService,
            IUserLayerExpandService  userLayerExpandService,
            IUserServicesService     userServicesService,
            IUserLayerProfileCompatService userLayerProfileCompatService,
            IStaleUserProfileDisableService staleUserProfileDisableService,
            IPerfMonService perfMonService,
            IOemDriverConflictService oemDriverConflictService,
            IVirtualDiskOptimizationService virtualDiskOptimizationService
            )
        {
            _userLayerService = userLayerService;
            _userInfoService = userInfoService;
            _coreHelperService = coreHelperService;
            _filePassthrough = filePassthrough;
            _virtualDiskService = virtualDiskService;
            _userLayerPostMountService = userLayerPostMount;            
            _userLayerMetadataService = userLayerMetadataService;  
            _retryFileLockTimeInSec = retryFileLockTimeInSec;
            _secsBetweenRetries = secsBetweenRetries;
            _layerSettingsService = layerSettingsService;
            _userLayerRepairService = userLayerRepairService;
            _userLayerUpdateService = userLayerUpdateService;
            _windowsSearchIndexService = windowsSearchIndexService;
            _userLayerExpandService = userLayerExpandService;
            _userServicesService = userServicesService;
            _userLayerProfileCompatService = userLayerProfileCompatService;
            _staleUserProfileDisableService = staleUserProfileDisableService;
            _perfMonService = perfMonService;
            _oemDriverConflictService = oemDriverConflictService;
            _virtualDiskOptimizationService = virtualDiskOptimizationService;
        }

        public VolumeInfo OpenAttachUserDiskVdi(IRequestContext context)
        {
            // The holder opened here is disposed when the method returns, after the attach
            // transaction inside AttachUserDiskCommon has committed.
            using (var diskHolder = OpenUserDiskVdi(context, out var newUserLayerCreated))                
            {
                // Starts as not expanded, so a newly created disk skips both expansion steps.
                UserLayerExpandDiskResult expandOps = new UserLayerExpandDiskResult() { DiskWasExpanded = false };
                if (!newUserLayerCreated)
                {
                    // Only the virtual disk file grows here, while it is still detached. The
                    // partition and volume are extended after the attach, using the returned
                    // operations.
                    expandOps = _userLayerExpandService.ExpandDisk(diskHolder);
                }
                var result = AttachUserDiskCommon(context, diskHolder, newUserLayerCreated);
                // Note partition and volume expansion fails if the disk isn't attached.
                if (expandOps.DiskWasExpanded)
                {
                    Log.InfoFormat("Expanded the user layer disk, now extending the partition and volume");
                    _userLayerExpandService.ExpandPartitionAndVolume(diskHolder, expandOps); 
                }

                // Set FSLogix user profile location depending on whether a new UserLayer.vhdx was created for this VDI user
                // or whether an existing UserLayer.vhdx was found.
                // If new UserLayer.vhdx, UserLayerRoot=null removes UserLayerRoot info from the UserLayer.vhdx and enables RedirXML profile type.
                // If existing UserLayer.vhdx, UserLayerRoot is set to tell FSLogix to keep the profile in the UserLayer.
                _userLayerProfileCompatService.SetUserProfileDisposition(newUserLayerCreated);

                return result;
            }
        }

        /// <summary>
        /// Expects a disk holder that is already open. MaybeExpandUserLayer calls this with
        /// newUserLayerCreated false, so its disk takes the full existing-disk path.
        /// </summary>
        public VolumeInfo AttachUserDiskCommon(IRequestContext context, IVirtualDiskHolder diskHolder, bool newUserLayerCreated)
        {
            bool repairRevertsDisk = false;
            VolumeInfo volumeInfo;
            // The attach skips disk management registration and mounts only the volume;
            // GetLayerVolume then supplies the path every later step works on.
            var attachOptions = Ralrelia.Guest.Core.Services.VirtualDisks.VirtualDiskAttachOptions.SkipMountingAndDiskManagmentRegistration |
                Ralrelia.Guest.Core.Services.VirtualDisks.VirtualDiskAttachOptions.MountVolume;
            using (var vdiskAttachTransaction = _virtualDiskService.Attach(diskHolder.Disk, attachOptions)) // sconsole or platform doesn't support mounting so skip mounting and only mount the volume
            {
                // All steps up to Commit run inside the attach transaction, and an exception from
                // any of them leaves the using block without reaching Commit.
                volumeInfo = diskHolder.Disk.GetLayerVolume();

                UserLayerMetadata metadata;

                // A brand-new disk has no metadata to read and is not repaired, so metadata stays
                // null and the rebuild below creates it.
                if (newUserLayerCreated)
                {
                    Log.InfoFormat("New user layer VHD created for user '{0}', not running repair or postmount", context.User.Name);
                    metadata = null;
                }
                else
                {
                    // Get may return null for a missing or malformed metadata file, which sends an
                    // existing disk into the same rebuild path as a new one.
                    metadata = _userLayerMetadataService.Get(volumeInfo.Path);
                    _oemDriverConflictService.ProcessUserLayerOemFiles(volumeInfo.Path);
                    // Repair runs before post-mount processing because its result, whether the
                    // disk was reverted, is passed on to ProcessUserLayer.
                    repairRevertsDisk = _userLayerRepairService.RepairUserLayer(volumeInfo.Path, context);               
                }

                if (metadata == null)
                {
                    Log.InfoFormat("{0}: \\{1}", newUserLayerCreated ? "Creating" : "Malformed or missing, rebuilding", "Program Files\\Ralrelia\\Etc\\UserLayer.json");
                    // The rebuild sets the install id from the current layer settings, sets format
                    // version "1", and marks OEM drivers as scanned.
                    _userLayerMetadataService.Update(volumeInfo.Path, n =>
                    {
                        // Reset UplPerInstallId since the clone UL that was in the master UP doesn't match this UL.
                        n.UplPerInstallId = _layerSettingsService.UplPerInstallId;
                        n.FormatVersion = "1";
                        n.OemDriversScanned = true;
                    });  
                }

                // Runs for new and existing disks alike, against the logged-on user rather than
                // the layer volume.
                _staleUserProfileDisableService.ProcessUserProfile(context.User);

                _userLayerPostMountService.ProcessUserLayer(volumeInfo.Path, context, newUserLayerCreated, repairRevertsDisk);

                _userLayerUpdateService.UpdateDrivers(volumeInfo.Path, context.User, newUserLayerCreated);     
                _windowsSearchIndexService.Prepare(volumeInfo.Path, context.User);

                // User services and performance counter ini files are processed only for an
                // existing layer.
                if (!newUserLayerCreated) {
                    _userServicesService.ProcessUserLayerServices(volumeInfo.Path);
                    _perfMonService.CollectUserLayerIniFiles(volumeInfo.Path);
                }

                // The SID is written on every attach, including right after a rebuild, so the
                // metadata records the user who last attached the disk.
                _userLayerMetadataService.Update(volumeInfo.Path, n => n.Sid = context.User.Sid);

                // Commit is the last step and is reached only when every processing step above
                // returned without throwing.
                vdiskAttachTransaction.Commit();
            }

            return volumeInfo;
        }

        /// <summary>
        /// Creates the user layer disk file if needed, reports through the out flag whether it was
        /// created, and opens it. The configured size is copied onto the disk so the expand step in
        /// OpenAttachUserDiskVdi has a target size.
        /// </summary>
        private IVirtualDiskHolder OpenUserDiskVdi(IRequestContext context, out bool newUserLayerCreated)
        {
            Log.InfoFormat("Open user disk for VDI");
            var userLayerResult = _userLayerService.EnsureUserLayerDiskExists(context);
            newUserLayerCreated = userLayerResult.NewUserLayerCreated;
            var diskHolder = OpenUserDiskCommon(context, userLayerResult.MountPath);
            diskHolder.Disk.ConfiguredSize = userLayerResult.SizeInBytes;
            return diskHolder;
        }

        public IVirtualDiskHolder OpenUserDiskCommon(IRequestContext context, string userLayerPath)
        {
            // Opens the disk file for modification as the requesting user, retrying only on lock
            // or sharing violations.
            Log.InfoFormat("Opening user disk '{0}' for '{1}'", userLayerPath, context.User.Name);
            var retryCount = 0;
            // Integer division gives the attempt limit. With the defaults, 120 / 30 + 1 = 5
            // attempts with four 30-second pauses; a 100-second timeout would give 100 / 30 + 1 =
            // 4.
            var retryCountMax = _retryFileLockTimeInSec / _secsBetweenRetries + 1;
            Log.InfoFormat("Open with lock timout '{0}' seconds, '{1}' retries if locked", _retryFileLockTimeInSec, retryCountMax);
            while (true)
            {
                try
                {                    
                    // The anti-virus could be running scans in the UPS.
                    // We use the retry below to allow for the AV/AM tools to complete.
                    return context.AsUser<IVirtualDiskHolder>(() =>
                    {
                        var result = _virtualDiskService.Open(userLayerPath,
                            Ralrelia.Guest.Core.Services.VirtualDisks.VirtualDiskOpenMode.Modify, false);
                        // The logon diagnostic file is written only after a successful open,
                        // inside the user impersonation, and it never throws.
                        LeaveDiagnosticFile(userLayerPath, context.User, true);
                        return result;
                    });
                }
                catch (Exception e)
                {
                    if (IsFileLockError(e))
                    {
                        // The counter is incremented before the test, so with a limit of 5 the
                        // fifth lock failure throws instead of sleeping.
                        if (++retryCount < retryCountMax)
                        {
                            // We can encounter an error in platform that we are working out with tools where the file will not get 
                            // unlocked after being closed. The customer was retrying every 30 seconds which meant file would get 
                            // unlocked but policy run may exceed the 30 seconds. Retrying for 2 minutes long enough. Can reduce file
                            // retry count when we are sure changes from tools are in support.
                            Log.InfoFormat("Retry required due to file lock, sleeping {0}...", _secsBetweenRetries);
                            _coreHelperService.ThreadSleep(TimeSpan.FromSeconds(_secsBetweenRetries));
                            continue;
                        }
                        else
                        {
                            Log.InfoFormat("Open virtual disk retries ({0}) exceeded", retryCountMax);
                            // Once retries run out, the share's own in-use message is preferred.
                            // If the user info, share info or that message is null, the default
                            // in-use resource is used, and the lock exception is kept as the inner
                            // exception.
                            throw CreateUserLayerException<UserLayerLockedCategory>(
                                _userInfoService.Get(context.User)?.ShareInfo?.LayerInUseMessage,
                                nameof(ErrorMessages.ULayerUserLayerInUseDefaultMessage),
                                e);
                        }
                    }
                    // Any error other than a lock or sharing violation is rethrown unchanged on
                    // the first attempt, without a retry.
                    Log.InfoFormat("Encountered error {0}", e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns without doing anything when the user has no layer path.
        /// </summary>
        public void DetachUserDiskVdi(IRequestContext context)
        {
            var uepPath = _userLayerService.GetUepPath(context.User);
            if (uepPath == null)
            {
                return;
            }

            DetachUserLayerDisk(context, uepPath);
        }

        // uepPath is the path to UserLayer.vhdx
        private void DetachUserLayerDisk(IRequestContext context, string uepPath)
        {
            // Optimization runs before the detach, and its result decides whether compaction
            // follows. It returns false on any failure, so the detach never depends on it.
            bool volumesOptimized = OptimizeVolumes(context, uepPath);

            Log.InfoFormat("Detaching user layer disk for user '{0}', disk '{1}'", context.User.Name, uepPath);
            // Need to construct the holder directly at this level since we don't need the entire UL JSON read, only that
            // we can exclusively open the disk to detach.
            using (var diskHolder = context.AsUser<IVirtualDiskHolder>(() =>
            {
                // Unlike the logon open, this one has no lock retry; a null holder skips the
                // detach call.
                return _virtualDiskService.Open(uepPath, Ralrelia.Guest.Core.Services.VirtualDisks.VirtualDiskOpenMode.Modify, true);
            }))
            {
                if (diskHolder != null)
                {
                    _virtualDiskService.Detach(diskHolder.Disk);
                }
            }

            // No need for host to spin until detach completes, no need for platform to verify detach completed, no point
            // using a retry loop here for "in use" after the host detach. Compact after detach (only happens once per days). 
            if (volumesOptimized)
            {
                // We should have exclusive access to the UserLayerRoot on PVS after detach.
                CompactVirtualDisk(context, uepPath);
            }
        }

        /// <summary>
        /// Grows an existing layer to the size in userLayerResult. The disk file is expanded while
        /// the holder is open. Only when it actually grew is the disk attached through the full
        /// attach path, its partition and volume extended, and the disk then detached again.
        /// </summary>
        public void MaybeExpandUserLayer(IRequestContext context, UserLayerMountedResult userLayerResult)
        {
            bool userLayerAttached = false;         
            using (var diskHolder = OpenUserDiskCommon(context, userLayerResult.MountPath))
            {
                // Previously sparse or thick. Grows but doesn't change sparse/thick.
                diskHolder.Disk.ConfiguredSize = userLayerResult.SizeInBytes;
                var expandOps = _userLayerExpandService.ExpandDisk(diskHolder);
                // When ExpandDisk reports no change, the disk is never attached here.
                if (!expandOps.DiskWasExpanded)
                {
                    Log.InfoFormat("User layer is already the configured size, not expanding");
                }
                else
                {
                    Log.InfoFormat("Expanded the user layer disk, now temporarily attaching and extending the partition and volume");
                    AttachUserDiskCommon(context, diskHolder, false);
                    userLayerAttached = true;
                    _userLayerExpandService.ExpandPartitionAndVolume(diskHolder, expandOps);      
                    Log.InfoFormat("Detaching temporarily attached user layer");
                }
            }

            // The detach happens after the using block has disposed the holder, since
            // DetachUserLayerDisk opens its own holders on the same path.
            if (userLayerAttached)
            {
                DetachUserLayerDisk(context, userLayerResult.MountPath);
            }
        }
        /// <summary>
        /// Logs an event warning and stores the error on the user's info record.
        /// </summary>
        public void SaveLogonError(IWindowsId windowsId, Exception caughtException)
        {
            EventLog.WarnFormat(EventLogMessages.UsersUserLayerLoadFailed, windowsId.Name);
            var userData = _userInfoService.Get(windowsId);
            // An exception that already carries a user layer error category is stored as is.
            // Anything else is wrapped with the share's unavailable message, or the default
            // inaccessible resource when that is null, and keeps the original as its inner
            // exception.
            var exceptionToSave = caughtException is IApplicationError<UserLayerErrorCategory>
                ? (ApplicationErrorException)caughtException
                : CreateUserLayerException<UserLayerErrorCategory>(
                    userData.ShareInfo?.LayerUnavailableMessage,
                    nameof(ErrorMessages.ULayerUserLayerInaccessibleDefaultMessage),
                    caughtException);
            userData.LogonError = exceptionToSave.GetError();
        }

        /// <summary>
        /// Builds a user layer error whose category names a formatted resource made from the custom
        /// message, or the given default resource id when customMessage is null. An empty custom
        /// message still counts as custom, since only null is tested.
        /// </summary>
        public GlobalizedErrorException<T> CreateUserLayerException<T>(
            string customMessage,
            string defaultResourceId,
            Exception innerException)
            where T : UserLayerErrorCategory, new()
        {
            var errorId = ErrorMessageId.UserLayerError;
            var category = new T
            {
                MessageResourceId = customMessage != null
                    ? new FormattableResource($"Arg0", customMessage).ToString()
                    : defaultResourceId
            };
            return GlobalizedErrorException.Create(errorId, category, innerException);
        }

        /// <summary>
        /// Same as the overload above, but without an inner exception.
        /// </summary>
        public GlobalizedErrorException<T> CreateUserLayerException<T>(
            string customMessage,
            string defaultResourceId)
            where T : UserLayerErrorCategory, new()
        {
            var errorId = ErrorMessageId.UserLayerError;
            var category = new T
            {
                MessageResourceId = customMessage != null
                    ? new FormattableResource($"Arg0", customMessage).ToString()
                    : defaultResourceId
            };
            return GlobalizedErrorException.Create(errorId, category);
        }

        /// <summary>
        /// Never throws: failures in reading settings, choosing, rotating or writing the file are
        /// logged, so a diagnostic problem cannot fail the open.
        /// </summary>
        public void LeaveDiagnosticFile(string path, IWindowsId windowsId, bool isAttach, string diagString = "")
        {
            try
            {
                // Retention defaults to 5 files and stays at 5 if reading the settings throws.
                Int32 numFilesPreserve = 5;
                bool overrideMax = false;
                try
                {
                    numFilesPreserve = _layerSettingsService.ExtendedDiagRetentionCount;
                    overrideMax = _layerSettingsService.OverrideMaxExtendedDiagRetentionCount;
                }
                catch (Exception e)
                {
                    Log.Warn(string.Format("Getting config from the registry failed: {0}", e));
                }

                // Without the override flag the retention is capped at 30, so a setting of 50
                // becomes 30; with the flag set, any value is kept.
                if (numFilesPreserve > 30 && overrideMax != true)
                {
                    Log.Info($"ExtendedDiagRetentionCount={numFilesPreserve} exceeds the max value. \r\n                            {30} will be used instead.");
                    numFilesPreserve = Math.Min(30, numFilesPreserve);
                }

                Log.Info($"ExtendedDiagRetentionCount={numFilesPreserve}");

                // get unused filename
                var filepath = GetDiagFileName(path, isAttach, numFilesPreserve);
                // Existing files are renumbered by GetDiagFileName before this one is created, so
                // the new file normally takes index 0 in the disk's folder.
                using (var writer = _filePassthrough.CreateText(filepath))
                {
                    var now = DateTime.Now;
                    var culture = new CultureInfo("en-US");
                    writer.WriteLine("User: " + windowsId.Name);
                    writer.WriteLine("Sid: " + windowsId.Sid);
                    writer.WriteLine("Machine: " + Environment.MachineName);
                    // The time is formatted as en-US regardless of the machine culture, and the
                    // DateTimeKind is recorded next to it.
                    writer.WriteLine("Log-{0} time: {1}, {2:G}", isAttach ? "on" : "off", now.ToString(culture), now.Kind);
                    // Extra diagnostic text is written only for logoff files.
                    if (!isAttach && !String.IsNullOrEmpty(diagString))
                    {
                        writer.WriteLine(diagString);
                    }
                }
            }
            catch (Exception e)
            {
                Log.WarnFormat("Failed to write log{0} diagnostic file '{1}': {2}", isAttach ? "on" : "off", path, e);
            }
        }

        /// <summary>
        /// Returns the text between the first prefix and the suffix found after it, or null if
        /// either is missing. For "logon12.txt" with "logon" and ".txt" it gives "12", and for
        /// "logon.txt" it gives an empty string.
        /// </summary>
        private static string BetweenSubstr(string str, string prefix, string suffix)
        {
            string ret = null;
            int prefixStart = str.IndexOf(prefix);
            if (prefixStart < 0)
            {
                return null;
            }
            int suffixStart = str.IndexOf(suffix, prefixStart);
            if (suffixStart >= 0)
            {
                ret = str.Substring(prefixStart + prefix.Length, suffixStart - prefixStart - prefix.Length);
            }
            return ret;
        }

        /// <summary>
        /// Orders names by their numeric index, highest first, so "logon3.txt" against "logon1.txt"
        /// gives -1. A name with no parsable number counts as index 0, because TryParse leaves 0 on
        /// failure.
        /// </summary>
        private static int CompareLogNames(string x, string y, string filePrefix, string fileExt)
        {
            var strX = BetweenSubstr(x, filePrefix, fileExt);
            var strY = BetweenSubstr(y, filePrefix, fileExt);

            int intX;
            int.TryParse(strX, out intX);
            int intY;
            int.TryParse(strY, out intY);

            // sort by -(date modified)
            return -intX.CompareTo(intY);
        }

        /// <summary>
        /// Moves existing files in the UL folder in the UPS up one number and returns "Logon0.txt" & "Logoff0.txt" file names.
        /// (safe to use on read-only storage) 
        /// LogonX.txt/Logoff.txt files oldest = 1..x, newest 0, X = 5 by default, configurable by "ExtendedDiagRetentionCount"  
        ///   test-7b\04-40-54-4C-48-7C\vol-Users\3.UserLayer\LogonX.txt 
        /// </summary>
        /// <param name="path">/Users/test-7b/04-40-54-4C-48-7C/UserLayer/UserLayer.vhdx</param>
        /// <param name="isAttach">="logon", else "logoff"</param>
        /// <param name="nFilesPreserve">number to "not delete"</param>
        private string GetDiagFileName(string path, bool isAttach, int nFilesPreserve)
        {
            int n;
            // Path.GetDirectoryName yields null for a root path, and then no name is produced.
            string dir = Path.GetDirectoryName(path);
            // get HDD and log file info
            string filePattern = isAttach ? "logon" : "logoff";
            if (dir == null)
            {
                return null;
            }

            // Only top-level files matching the logon or logoff pattern are considered. A null
            // result skips rotation and returns the unnumbered name.
            FileInfo[] diskList = _filePassthrough.DirectoryInfoGetFiles(dir, filePattern + "*.txt", SearchOption.TopDirectoryOnly);

            if (diskList == null)
            {
                return Path.Combine(dir, filePattern + ".txt");
            }

            // remove unused and keep matching log files
            List<FileInfo> logList = new List<FileInfo>(diskList);
            // Keeps the unnumbered file and files whose middle part parses as an integer. For
            // example, "logon.txt" and "logon7.txt" stay, while "logonold.txt" is dropped from the
            // list but not deleted.
            logList.RemoveAll(x => string.Empty != BetweenSubstr(x.Name.ToLower(), filePattern, ".txt") && !int.TryParse(BetweenSubstr(x.Name.ToLower(), filePattern, ".txt"), out n));
            // After sorting, the highest index, which is the oldest file, comes first.
            logList.Sort((x, y) => CompareLogNames(x.Name, y.Name, filePattern, ".txt"));

            // remove last files more than preserve count
            while (logList.Count > Math.Max(0, nFilesPreserve))
            {
                FileInfo x = logList[0];
                logList.Remove(x);
                try
                {
                    _filePassthrough.DeleteFile(x.FullName);
                }
                catch (Exception e)
                {
                    Log.Error($"Unable to delete file {x.Name}.\r\n{e}");
                }

            }

            // With nothing preserved, every listed file was deleted, and the unnumbered name is
            // used.
            if (nFilesPreserve == 0)
            {
                return Path.Combine(dir, filePattern + ".txt");
            }

            // adjust file indices
            foreach (FileInfo fileInfo in logList)
            {
                // The unnumbered file does not parse here and is left in place.
                if (!int.TryParse(BetweenSubstr(fileInfo.Name, filePattern, ".txt"), out var result))
                {
                    Log.Error("Unable to parse file name " + fileInfo.FullName + ". Skipping.");
                    continue;
                }
                try
                {
                    // If the next index is taken, the search moves on to a higher free one; a null
                    // result leaves the file where it is.
                    string str2 = this.FindNextUnusedFileName(dir, filePattern, result + 1, ".txt");
                    if (str2 != null)
                    {
                        this._filePassthrough.MoveFile(fileInfo.FullName, str2);
                    }
                }
                catch (Exception e)
                {
                    Log.Error($"Unable to move file {fileInfo.FullName}.\r\n{e}");
                }
            }

            // use path 0
            return FindNextUnusedFileName(dir, filePattern, 0, ".txt");
        }

        /// <summary>
        /// Probes up to 100 names starting at desiredIndex, such as dir\logon2.txt for index 2. It
        /// returns the first name that does not exist or cannot be read, and null if all 100 are
        /// taken.
        /// </summary>
        private string FindNextUnusedFileName(string dir, string filePattern, int desiredIndex, string fileExt)
        {
            for (int i = desiredIndex; i < desiredIndex + 100; i++)
            {
                string path = Path.Combine(dir, filePattern) + i + fileExt;
                if (!this._filePassthrough.FileExistsAndCanRead(path))
                {
                    return path;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true if the given exception was caused by trying to attach a disk that was already opened exclusively in a different mode 
        /// and indicates a need to retry the open or attach.
        /// </summary>
        private static bool IsFileLockError(Exception e)
        {
            // See ArgumentException in http://msdn.microsoft.com/en-us/library/windows/desktop/hh448550(v=vs.85).aspx.
            var innerException = e as Win32Exception;

            #region Direct exception case
            // Checks the exception itself first, then only the exception two levels down; a
            // Win32Exception wrapped a single level deep is not examined.
            if (innerException == null)
            {
                if (e.InnerException?.InnerException != null)
                {
                    innerException = e.InnerException.InnerException as Win32Exception;
                }
            }
            #endregion

            // Only lock and sharing violations count. Any other native error code, or no
            // Win32Exception at all, returns false, so OpenUserDiskCommon rethrows.
            return innerException is Win32Exception 
                && (innerException.NativeErrorCode == Constants.Win32ExceptionCodes.ERROR_LOCK_VIOLATION
                || innerException.NativeErrorCode == Constants.Win32ExceptionCodes.ERROR_SHARING_VIOLATION);
        }

        /// <summary>
        /// If enabled, attaches all the UL volumes in read-write mode and optimizes them. Any failure is logged and
        /// makes this method return false.
        /// </summary>
        private bool OptimizeVolumes(IRequestContext context, string uepPath)
        {
            try
            {
                // Disabled compaction and failed prerequisites both return false, which also skips
                // compaction after the detach.
                if (!_layerSettingsService.UserLayerCompactionEnabled)
                {
                    Log.InfoFormat("User layer compaction is disabled.");
                    return false;
                }

                if (!_virtualDiskOptimizationService.CheckPrerequisites())
                {
                    // invalid ual version / OS
                    return false;
                }

                // Need to construct the holder directly at this level since we don't need the entire UL JSON read, only that
                // we can attach (mounting facility does not exist on PVS or sconsole)
                using (var diskHolder = context.AsUser<IVirtualDiskHolder>(() =>
                        {
                            return _virtualDiskService.Open(uepPath,
                                Ralrelia.Guest.Core.Services.VirtualDisks.VirtualDiskOpenMode.Modify, false);
                        }))
                {
                    // The optimization result becomes the method's result, and this holder is
                    // disposed before DetachUserLayerDisk opens the disk again to detach it.
                    return _virtualDiskOptimizationService.OptimizeVolumes(diskHolder.Disk);
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Unexpected error while trying to optimize volumes. Details: {0}", e);
                return false;
            }
        }

        /// <summary>
        /// Opens the detached disk with no sharing, compacts it and reports success. Any failure is
        /// logged and returns false; DetachUserLayerDisk ignores the result.
        /// </summary>
        private bool CompactVirtualDisk(IRequestContext context, string uepPath)
        {
            try
            {
                Log.InfoFormat("Beginning to compact the virtual disk {0}", uepPath);

                // Need to construct the holder directly at this level since we don't need the entire UL JSON read, only that
                // we can exclusively open the disk (compact requires same sharing flags on the open) to detach.
                using (var diskHolder = context.AsUser<IVirtualDiskHolder>(() =>
                {
                    return _virtualDiskService.Open(uepPath,
                        Ralrelia.Guest.Core.Services.VirtualDisks.VirtualDiskOpenMode.ModifyNoSharing, false);
                }))
                {
                    diskHolder.Disk.Compact();
                }

                Log.InfoFormat("Completed compacting the virtual disk {0}", uepPath);
                return true;
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Unexpected error while trying to compact virtual disk. Details: {0}", e);
                return false;
            }
        }
    }
}
