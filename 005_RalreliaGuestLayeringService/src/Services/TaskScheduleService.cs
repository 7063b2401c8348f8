/*
 * Gathers scheduled-task paths from the registry TaskCache tree of the base image, of each mounted
 * layer and of the user layer, then re-registers those tasks with the Windows Task Scheduler from
 * their XML files under %SYSTEMROOT%\System32\Tasks. InitializeTaskScheduleService must run first:
 * it stores the expected layer count and records the image's own tasks so that layer tasks already
 * on the image can be skipped. Each layer then reports through AddTasksFromLayer or
 * AddToFailedLayerCount, and once every layer has reported, RefreshSchedule adds the user layer's
 * tasks and registers them all on a background task. TaskScheduleAutoUpdateDisabled turns each
 * stage into a no-op.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Uni.Core.Base;
using Uni.Core.Contract;
using Uni.Core.Interfaces;
using Uni.Core.Lifecycle;
using Uni.Core.Resources;
using Ralrelia.Guest.Core.Contract.Constants;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.LayeringService.Services.TaskScheduleServiceSupport;

namespace Ralrelia.Guest.LayeringService.Services
{
    internal class TaskScheduleService : ITaskScheduleService
    {
        /// <summary>
        /// Root key name of the user layer hive; the user layer's task tree is read from beneath
        /// it.
        /// </summary>
        private const string UepMountPoint = "RSD_UepMount";
        private const string TasksCacheTreeRegKey = @"Software\Microsoft\Windows NT\CurrentVersion\Schedule\TaskCache\Tree";
        /// <summary>
        /// Path segment between a layer's hive root and its HKLM content, e.g.
        /// 'RSD_UepMount\Registry\Machine\Software\...'.
        /// </summary>
        private const string LayerPrefix = @"Registry\Machine";

        /// <summary>
        /// Expected layer count, failed reports and successful reports; each layer bumps exactly
        /// one of the last two, and all three are read and written only under _mutex.
        /// </summary>
        private int _layerCountConfig;
        private int _layerFailedCount;
        private int _layersCounted;

        private readonly ILayerSettingsService _layerSettingsService;
        private readonly ITaskUtil _taskUtil;
        private readonly IRegistryRoot _registryRoot;
        private readonly IFileInfoService _fileInfoService;
        private readonly IFileService _filePassthrough;
        private readonly ITaskServiceFactory _taskServiceFactory;
        private readonly IEnvironment _environment;

        /// <summary>
        /// Relative task paths found on the image; filled only while InitializeTaskScheduleService
        /// runs and consulted to skip the same paths when they come from layers.
        /// </summary>
        private readonly HashSet<string> _tasksIdFromImage = new HashSet<string>();
        /// <summary>
        /// Relative task paths to register; a concurrent bag so that separate layer reports can add
        /// at the same time, and the same path from several layers may appear more than once until
        /// Distinct removes duplicates before registration.
        /// </summary>
        private readonly ConcurrentBag<string> _tasksIndex = new ConcurrentBag<string>();
        private readonly object _mutex = new object();
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.
            MethodBase.GetCurrentMethod().DeclaringType);

        public TaskScheduleService(ILayerSettingsService layerSettingsService,
            ITaskUtil taskUtil,
            IRegistryRoot registryRoot,
            IFileInfoService fileInfoService,
            IFileService filePassthrough,
            ITaskServiceFactory taskServiceFactory,
            IEnvironment environment)
        {
            _layerSettingsService = layerSettingsService;
            _taskUtil = taskUtil;
            _registryRoot = registryRoot;
            _fileInfoService = fileInfoService;
            _filePassthrough = filePassthrough;
            _taskServiceFactory = taskServiceFactory;
            _environment = environment;
        }


        /// <summary>
        /// Stores how many layers must report before the schedule is refreshed and, unless skipping
        /// is turned off, snapshots the image's own tasks; when auto update is disabled nothing is
        /// stored and the counters stay at zero.
        /// </summary>
        public void InitializeTaskScheduleService(int layerCount)
        {
            if (_layerSettingsService.TaskScheduleAutoUpdateDisabled)
            {
                return;
            }
            lock (_mutex)
            {
                _layerCountConfig = layerCount;
            }
            // The double negative means image tasks are collected only when skipping layered tasks
            // that already exist on the image is enabled.
            if (!_layerSettingsService.SkipLayeredTasksOnImageDisabled)
            {
                AddTasksFromImage();
            }
        }

        /// <summary>
        /// Reads the live HKLM task tree as the image; a failure is only logged, so the image set
        /// keeps whatever was collected before it.
        /// </summary>
        private void AddTasksFromImage()
        {
            try
            {
                AddTasksFromRegistry(TasksCacheTreeRegKey, true, "image");
            }
            catch (Exception ex)
            {
                Log.ErrorFormat(@"Exception while collecting tasks from image {0}", ex);
            }
        }

        /// <summary>
        /// Records the tasks in one layer's registry hive, then counts the layer as processed even
        /// if reading it threw, and checks whether all layers have now reported.
        /// </summary>
        public void AddTasksFromLayer(long layerId, int revisionNumber, long priority)
        {
            try
            {
                // Builds the path of the layer's task tree inside its mounted hive, with the id in
                // hex; e.g. layerId 26 and revision 3 give
                // 'RSD_VIRTP1AV0R3\Registry\Machine\Software\Microsoft\Windows
                // NT\CurrentVersion\Schedule\TaskCache\Tree'.
                var layerTreeRegKey = string.Format(@"RSD_VIRTP{0:X}V0R{1}",
                    layerId, revisionNumber) + @"\" +
                    LayerPrefix + @"\" + TasksCacheTreeRegKey;
                var layerName = string.Format("{0}.R{1} layer", layerId, revisionNumber);

                Log.InfoFormat("Processing '{0}' tasks", layerName);

                AddTasksFromRegistry(layerTreeRegKey, false, layerName);
            }
            catch (Exception ex)
            {
                Log.ErrorFormat(@"Exception while adding tasks from layer {0}", ex);
            }
            // Counting happens outside the try so that a layer whose tasks failed to load still
            // moves the finish check forward.
            lock (_mutex)
            {
                _layersCounted++;
            }
            EvaluateForFinishPhase();
        }

        /// <summary>
        /// Opens the given HKLM subkey read-only and walks its task tree; a missing key is logged
        /// and yields no tasks. Exceptions are not caught here, and each caller wraps this call in
        /// its own try.
        /// </summary>
        private void AddTasksFromRegistry(string registryTasksIndex, bool isImage = false, string layerName = "image")
        {
           if(_layerSettingsService.TaskScheduleAutoUpdateDisabled)
            {
                return;
            }

            Log.DebugFormat(@"Looking for registry key HKLM\{0}", registryTasksIndex);
            using (var treeKey = _registryRoot.LocalMachine.OpenSubKey(registryTasksIndex,
                Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree))
            {
                Log.InfoFormat(@"Task tree key, {0} 'HKLM\{1}'", treeKey == null ? "not found" : "found", registryTasksIndex);

                if (treeKey != null)
                {
                    EnumTasksRecursive(treeKey, isImage, layerName);
                }
            }
        }

        /// <summary>
        /// Counts a layer reported as failed, which lowers the number of successful reports needed,
        /// then re-runs the finish check.
        /// </summary>
        public void AddToFailedLayerCount()
        {
            lock(_mutex)
            {
                _layerFailedCount++;
            }
            EvaluateForFinishPhase();
        }

        /// <summary>
        /// Refreshes the schedule when successes equal expected minus failures; e.g. with 3
        /// expected layers, one failure and two successes, 2 == 3 - 1 triggers the refresh. The
        /// comparison is made under the lock, but RefreshSchedule runs outside it and its returned
        /// Task is not awaited.
        /// </summary>
        private void EvaluateForFinishPhase()
        {
            bool finished;
            lock (_mutex)
            {
                Log.InfoFormat("Processed {0} of {1} layers (with {2} failing layers)", _layersCounted, 
                    _layerCountConfig - _layerFailedCount, _layerFailedCount);
                finished = _layersCounted == _layerCountConfig - _layerFailedCount;
            }
            if (finished)
            {
                RefreshSchedule();
            }
        }

        /// <summary>
        /// Adds tasks found in the user layer's hive mounted at RSD_UepMount; failures are logged
        /// and do not stop the refresh.
        /// </summary>
        private void AddTasksFromUserLayer()
        {
            try
            {
                var layerTreeRegKey = string.Format(@"{0}\{1}\{2}", UepMountPoint,
                   LayerPrefix, TasksCacheTreeRegKey);

                Log.Info(@"Processing user layer tasks");
                AddTasksFromRegistry(layerTreeRegKey, false /* NOT an image */, "user layer");
            }
            catch (Exception ex)
            {
                Log.ErrorFormat(@"Caught exception: '{0}' trying to process user layer tasks.", ex);
            }
        }

        /// <summary>
        /// Adds the user layer's tasks synchronously, then registers all collected tasks on a task
        /// started by _taskUtil.Run and returns that task; when auto update is disabled it only
        /// returns the result of _taskUtil.FromResult(0).
        /// </summary>
        public Task RefreshSchedule()
        {
            if (_layerSettingsService.TaskScheduleAutoUpdateDisabled)
            {
                return _taskUtil.FromResult(0);
            }
            AddTasksFromUserLayer();
            return _taskUtil.Run(FinalizeWindowsTasks);
        }
        
        /// <summary>
        /// Connects to the Task Scheduler service and registers each distinct collected task path
        /// from its XML file. If connecting fails, nothing is registered, and any exception outside
        /// the per-task handler ends the whole pass with a log entry.
        /// </summary>
        private void FinalizeWindowsTasks()
        {
            try
            {
                // Pre-built tasks are stored here  
                var taskBase = _environment.ExpandEnvironmentVariables(@"%SYSTEMROOT%\System32\Tasks");

                using (var taskServiceResult = _taskServiceFactory.ScopeResultOf(x => x.Create()))
                {
                    taskServiceResult.Value.Connect();
                    if (!taskServiceResult.Value.Connected)
                    {
                        Log.Error("Failed to connect to Windows Task Service.");
                        return;
                    }
                    // clean to per-item list of registered tasks
                    foreach (var taskName in _tasksIndex.Distinct().ToArray())
                    {
                        // Task paths are relative to the TaskCache tree, so they map directly to
                        // files under the Tasks folder; e.g. 'Foo\Bar' becomes taskBase +
                        // '\Foo\Bar'.
                        var tarFile = System.IO.Path.Combine(taskBase, taskName);
                        
                        // Tasks listed in the registry without an XML file are skipped rather than
                        // registered empty.
                        if (!_fileInfoService.FileExists(tarFile))
                        {
                            Log.Info("File not found for task '" + tarFile + "'. Skipping.");
                            continue;
                        }
                        UpdateTaskFromFile(taskServiceResult.Value, tarFile, taskName);
                    }
                    Log.DebugFormat("Connected:{0} {1}.{2}", taskServiceResult.Value.Connected, 
                        taskServiceResult.Value.ConnectedDomain, taskServiceResult.Value.ConnectedUser);
                }

            }
            catch (Exception ex)
            {
                Log.ErrorFormat(@"Error while processing windows tasks. {0}", ex);
            }
        }


        /// <summary>
        /// Registers one task from its XML file in its Task Scheduler folder, creating the folder
        /// chain when it is missing, and starts the task at once when it qualifies. Errors are
        /// handled per task, so the caller's loop goes on with the next one.
        /// </summary>
        private void UpdateTaskFromFile(ITaskService taskService, string taskXmlFile, string taskFullName)
        {
            try
            {
                string taskFolder;
                string taskName;
                SplitTaskName(taskFullName, out taskFolder, out taskName);

                var folder = taskService.GetFolder(taskFolder);
                if (folder == null)
                {
                    folder = CreateTaskFolder(taskService, taskFolder);
                    if (folder == null)
                    {
                        Log.Error("Unable to create specified task folder " + taskFolder + ".");
                        return;
                    }
                }

                var taskContent = _filePassthrough.ReadAllText(taskXmlFile);

                // A blank definition is filled from the whole XML text, so every setting comes
                // from the file. CreateOrUpdate replaces an existing task of the same name, with
                // no user or password given and the logon type taken from the XML's principal.
                var newTask = taskService.NewTask(0);
                newTask.XmlText = taskContent;

                var regTask = folder.RegisterTaskDefinition(taskName, newTask, TaskCreation.CreateOrUpdate, null, null,
                    newTask.Principal.LogonType);

                if (TaskNeedsToRunImmediately(regTask))
                {
                    regTask.Run(null);
                }
            }
            catch (COMException ex) when (ex.HResult == -2147023564)
            {
                // This COM error, matched by its HResult, is logged as an account-mapping warning,
                // and the task stays unregistered.
                Log.Warn(@"No mapping between account names and security IDs was done. Task affected: '" +
                    taskFullName + @"' file:'" + taskXmlFile + @"'.");
            }
            catch (Exception ex)
            {
                Log.DebugFormat("Caught exception while handling a windows task:'{0}' file:'{1}'.\n{2}",
                    taskFullName, taskXmlFile, ex);
                Log.Warn(@"Task:'" + taskFullName + @"' was not registered, file:'" + taskXmlFile + @"'.");
            }
        }

        /// <summary>
        /// Returns true only for an enabled task in the Ready state that has at least one enabled
        /// Logon or Boot trigger; a null trigger collection gives false.
        /// </summary>
        private bool TaskNeedsToRunImmediately(IRegisteredTask regTask)
        {
            bool retValue = false;
            if (!regTask.Enabled || regTask.State != TaskState.Ready)
            {
                return false;
            }

            ITriggerCollection triggers = regTask.Definition.Triggers;
            if (triggers == null)
            {
                return false;
            }

            // The Task Scheduler trigger collection is indexed from 1, so the loop runs from 1 to
            // Count inclusive.
            for (int i = 1; i <= triggers.Count; ++i)
            {
                ITrigger trigger = triggers[i];
                if (trigger.Enabled)
                {
                    if (trigger.Type == TaskTriggerType.Logon ||
                        trigger.Type == TaskTriggerType.Boot)
                    {
                        retValue = true;
                        break;
                    }
                }
            }


            return retValue;
        }

        /// <summary>
        /// Walks the folder path from the root, getting each segment or creating it when absent, so
        /// '\A\B' ends at folder B under A. As soon as a segment can neither be found nor created,
        /// it stops and returns null.
        /// </summary>
        private ITaskFolder CreateTaskFolder(ITaskService taskService, string taskFolderPath)
        {
            var folderElements = taskFolderPath.Split('\\');
            var parentFolder = taskService.GetFolder("\\");
            foreach (var folderItem in folderElements)
            {
                parentFolder = parentFolder.GetFolder(folderItem) ?? parentFolder.CreateFolder(folderItem);
                if (parentFolder == null)
                {
                    Log.Error("Unable to create task folder " + folderItem);
                    break;
                }
            }
            return parentFolder;
        }

        /// <summary>
        /// Splits at the last backslash into a folder path with one leading backslash and the leaf
        /// name; e.g. 'Foo\Bar\Baz' gives '\Foo\Bar' and 'Baz', and 'Baz' alone gives '\' and
        /// 'Baz'.
        /// </summary>
        private void SplitTaskName(string taskFullName, out string taskFolder, out string taskName)
        {
            var separater = taskFullName.LastIndexOf('\\');
            if (separater >= 0)
            {
                taskName = taskFullName.Substring(separater + 1);
                taskFolder = @"\" + taskFullName.Substring(0, separater).Trim(new char[] { '\\' });
            }
            else
            {
                taskName = taskFullName;
                taskFolder = @"\";
            }
        }


        /// <summary>
        /// Walks the task tree depth-first with an explicit stack of paths relative to rootKey,
        /// starting with the empty path for rootKey itself. Subkeys without an 'Id' value are
        /// folders and are pushed for later. Subkeys with one are tasks: they go into the image set
        /// when isImage is true, and otherwise into _tasksIndex unless the image already has that
        /// path. Any exception ends the walk for this root but keeps what was gathered so far.
        /// </summary>
        private void EnumTasksRecursive(IRegKey rootKey, bool isImage, string layerName)
        {
            try
            {
                var tasksIdsList = new Stack<string>();
                // Get the names
                tasksIdsList.Push("");

                while (tasksIdsList.Count > 0)
                {
                    var taskPath = tasksIdsList.Pop();

                    using (var taskTreeKey = rootKey.OpenSubKey(taskPath, Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree))
                    {
                        foreach (var subkeyName in taskTreeKey.GetSubKeyNames())
                        {
                            if (subkeyName.EndsWith(DefaultSettingValues.DeleteSubkeyToken))
                                // this is a "deleted subkey". We can ignore it.
                            {
                                Log.DebugFormat(@"Delete token {0}", subkeyName);
                                continue;
                            }

                            using (var taskSubTreeKey = taskTreeKey.OpenSubKey(subkeyName,
                                Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree))
                            {

                                // Derives the path relative to the Tree key from the key's full
                                // name, which works for the live tree and for a layer's tree
                                // because both end in the same TaskCache path. The match ignores
                                // case; e.g. a name ending in '...\TaskCache\Tree\Foo\Bar' gives
                                // 'Foo\Bar'.
                                var index = taskSubTreeKey.Name.IndexOf(TasksCacheTreeRegKey,
                                        StringComparison.OrdinalIgnoreCase);
                                var taskSubPath = taskSubTreeKey.Name.Substring(index+TasksCacheTreeRegKey.Length)
                                            .Trim(new char[] {'\\'});

                                if (taskSubTreeKey.GetValue("Id") == null) // this is a task family. Add it to the list to be enum'ed
                                {
                                    tasksIdsList.Push(taskSubPath);
                                    continue;
                                }
                                // this is a task, not a task family
                                if (isImage)
                                {
                                    Log.DebugFormat(@"Scheduled task '{0}' found on image", subkeyName);
                                    _tasksIdFromImage.Add(taskSubPath);
                                    continue;
                                }
                                if (!_layerSettingsService.SkipLayeredTasksOnImageDisabled)
                                {
                                    // This lookup is case-sensitive, because _tasksIdFromImage
                                    // uses the default string comparer.
                                    if (_tasksIdFromImage.Contains(taskSubPath))
                                    {
                                        Log.InfoFormat(@"Skipping existing task '{0}' found on '{1}'", subkeyName, layerName);
                                        continue;
                                    }
                                }
                                Log.InfoFormat(@"Adding task '{0}' found on '{1}'", subkeyName, layerName);
                                _tasksIndex.Add(taskSubPath); // then it's modified/added in layer
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Exception while enumerating task tree in the registry {0}", ex);
            }
        }

    }

}
