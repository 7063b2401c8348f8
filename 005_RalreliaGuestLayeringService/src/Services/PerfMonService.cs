/*
 * Counts layer notifications and, once every expected layer has been reported as processed or
 * failed, starts performance-counter finalization on a background task. Initialize records the
 * expected count, while NotifyLayer and NotifyFailedLayer update their counters under one lock;
 * each notification re-checks whether the finish point has been reached. The other helpers mount a
 * user layer volume at a fixed folder and remove it on dispose, find .ini files under the mounted
 * Program Files folders, check them for driver entries and register them with lodctr. Each public
 * method returns early when counters are disabled in the layer settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using Uni.Core.Base;
using Uni.Core.Base.Extensions;
using Uni.Core.Contract;
using Uni.Core.Interfaces;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    /// <summary>
    /// This class will include logic for and will organize how the perf mon counters will be added to the system
    /// The primary purpose of the perf mon counters is to provide information in performance monitoring tools as 
    /// to what has been installed into the image.  The counters appear in the client processes dropdown list for 
    /// Performance Monitor on the VM's desktop.  Only items in the Program Files ((x86)|Program Files) dir are checked
    /// and only those that follow the Microsoft structure for a counters ini file, out of process, based on the .net 
    /// framework, and additional requirements and restrictions will be supported.
    /// </summary>
    internal partial class PerfMonService : IPerfMonService
    {
        private readonly ILayerSettingsService _layerSettingsService;
        private readonly IRegistryRoot _registryRoot;
        private readonly IVolumeService _volumeService;
        private readonly IFileService _fileService;
        private readonly ITaskUtil _taskUtil;
        private readonly IShellRunService _shellRunService;
        /// <summary>
        /// Expected layer count set by Initialize. It and the two counters below are read and
        /// written only under _mutex.
        /// </summary>
        private int _layerCountConfig;
        private int _layerFailedCount;
        private int _layersCounted;

        /// <summary>
        /// Fixed folder where a user layer volume is mounted. RemoveMountPointPath relies on its
        /// trailing backslash when it cuts this prefix off.
        /// </summary>
        public const string UepMountPoint = @"c:\Program Files\Ralrelia\Etc\uep_mount\";
        public const string LodCtrUtil = @"c:\Windows\System32\lodctr";
        public const string LodCtrUtilSysWow = @"c:\Windows\Syswow64\lodctr";
        /// <summary>
        /// The two Program Files roots inside the mounted volume that are searched for counter .ini
        /// files.
        /// </summary>
        public static readonly string[] DirsToSearchForIni = { UepMountPoint + "Program Files (x86)", UepMountPoint + "Program Files" };
        public const string PerfCounterPath = @"C:\Program Files\Ralrelia\Uniservice\PerfCounter\";
        public const string UniserviceRootPathNoDrive = @"\Program Files\Ralrelia\Uniservice\";
        public const string PerfCounterPathUepMount = UepMountPoint + UniserviceRootPathNoDrive + @"PerfCounter\";
        public const string UserLayerIniIndexFile = PerfCounterPathUepMount + "userlayerperfmoncounters.txt";
        public static readonly string[] ServiceRegVal2Del = { "First Counter", "First Help", "Last Counter", "Last Help" };
        public static readonly HashSet<string> KeysToSkip = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Session Recording Agent" };

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly object _mutex = new object();

        public PerfMonService(ILayerSettingsService layerSettingsService, IRegistryRoot registryRoot, ITaskUtil taskUtil, IVolumeService volumeService, IFileService fileService, IShellRunService shellRunService)
        {
            _layerSettingsService = layerSettingsService;
            _registryRoot = registryRoot;
            _volumeService = volumeService;
            _fileService = fileService;
            _taskUtil = taskUtil;
            _shellRunService = shellRunService;
        }

        /// <summary>
        /// Until this runs the expected count is 0, and the finish check compares against it. When
        /// counters are disabled, the count is not stored.
        /// </summary>
        public void Initialize(int layerCount)
        {
            if (_layerSettingsService.PerfMonCountersDisabled)
            {
                Log.Info("Performance monitor counters processing disabled. Exiting.");
                return;
            }

            lock(_mutex)
            {
                _layerCountConfig = layerCount;
            }
        }

        /// <summary>
        /// Searches every subfolder, not only curDir itself.
        /// </summary>
        private IEnumerable<string> GetIniFilesDisk(string curDir) => _fileService.DirectoryGetFiles(curDir, "*.ini", SearchOption.AllDirectories);

        /// <summary>
        /// Precondition: filePath starts with UepMountPoint. Example: UepMountPoint + "Program
        /// Files\App\c.ini" maps to c:\Program Files\App\c.ini.
        /// </summary>
        private string RemoveMountPointPath(string filePath) => Path.Combine(@"c:\", filePath.Substring(UepMountPoint.Length));

        /// <summary>
        /// Checks to see if any driver is referenced in the ini file
        /// </summary>
        /// <param name="fileEntry"></param>
        /// <returns>
        ///  true if it finds at least 1 driver name in the file
        ///  false otherwise
        /// </returns>
        private bool PerfMonCounterHasDriver(string fileEntry) => _fileService.ReadLines(fileEntry).Any(x => x.Contains("drivername", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// When disabled, returns an already-completed task so callers can still await the result.
        /// </summary>
        public Task FinalizePerfMonCounters() {
            if (_layerSettingsService.PerfMonCountersDisabled) {
                return _taskUtil.FromResult(0);
            }

            return _taskUtil.Run(FinalizePerfMonCountersImp);
        }

        private void RegisterIniFile(string iniFile)
        {
            try
            {
                // The path is quoted because Program Files paths contain spaces. The exit code is
                // only logged, and exceptions are logged and not rethrown, so the caller goes on
                // with its other files.
                var args = "\"" + iniFile + "\"";
                var exitCode = _shellRunService.Create(LodCtrUtil, args).LogOutput().Run().ExitCode;
                Log.InfoFormat("Executed {0} {1}. Exit code {2}.", LodCtrUtil, args, exitCode);
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Exception caught during processing the performance counter {0}. Details: {1}", iniFile, ex);
            }
        }

        /// <summary>
        /// Dispose callback for MountUepVolume: it unmounts and then deletes the mount folder. An
        /// empty mount point is ignored.
        /// </summary>
        private void DismountDisk(string mountPoint)
        {
            Log.DebugFormat("DismountDisk: mountPoint '{0}'", mountPoint);
            if (!string.IsNullOrEmpty(mountPoint))
            {
                Log.InfoFormat("DismountDisk: '{0}'", mountPoint);
                _volumeService.Unmount(mountPoint);
                RemoveMountPoint(mountPoint);
            }
        }

        /// <summary>
        /// Disposing the returned handle unmounts the volume and removes the mount folder through
        /// DismountDisk.
        /// </summary>
        private IDisposable MountUepVolume(string volumePath)
        {
            Log.InfoFormat("Mounting user layer '{0}' at '{1}'", volumePath, UepMountPoint);
            MakeMountPoint(UepMountPoint);
            return _volumeService.Mount(volumePath, UepMountPoint).Create(DismountDisk);
        }

        private void MakeMountPoint(string folderPath)
        {
            // Deleting recursively first removes anything left from an earlier mount, so the
            // volume is mounted on a fresh, empty directory.
            RemoveMountPoint(folderPath);
            Log.DebugFormat("Creating mount point '{0}'", folderPath);
            _fileService.CreateDirectory(folderPath);
        }

        private void RemoveMountPoint(string folderPath)
        {
            Log.InfoFormat("Removing mount point '{0}'", folderPath);
            if (_fileService.DirectoryExists(folderPath))
            {
                _fileService.DeleteDirectory(folderPath, true);
            }
        }


        public void NotifyLayer(long layerId, int revisionNumber, long priority)
        {
            if (_layerSettingsService.PerfMonCountersDisabled)
            {
                return;
            }
            lock (_mutex)
            {
                _layersCounted++;
            }
            EvaluateForFinishPhase();
        }

        public void NotifyFailedLayer()
        {
            if (_layerSettingsService.PerfMonCountersDisabled)
            {
                return;
            }
            lock (_mutex)
            {
                _layerFailedCount++;
            }
            EvaluateForFinishPhase();
        }

        /// <summary>
        /// The finish point is reached when processed equals expected minus failed. Example: with 3
        /// expected layers, the notifications success, success (2 vs 3, no) and then failure (2 vs
        /// 2) start finalization. The decision is read under the lock, but finalization starts
        /// after the lock is released, so the lock covers only the counters.
        /// </summary>
        private void EvaluateForFinishPhase()
        {
            bool notifyNowComplete;
            lock (_mutex)
            {
                Log.InfoFormat("Processed {0} of {1} layers (with {2} failing layers)", _layersCounted,
                    _layerCountConfig - _layerFailedCount, _layerFailedCount);
                notifyNowComplete = _layersCounted == _layerCountConfig - _layerFailedCount;
            }
            if (notifyNowComplete)
            {
                FinalizePerfMonCounters();
            }
        }
    }
}
