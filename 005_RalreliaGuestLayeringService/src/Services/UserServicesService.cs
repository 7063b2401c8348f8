/*
 * Finds Windows services that exist only in a user layer, then recreates and starts them on the
 * running machine. ProcessUserLayerServices mounts the layer volume, loads its PUEPTemplate.hive
 * under HKLM\RSD_UepMount, and queues every complete service entry that is absent from the image's
 * ControlSet001 into a shared list guarded by _mutex. GetStartValueForUserService lets callers
 * claim a queued service's Start value and removes it from the list. FinalizeUserServices later
 * creates and starts the remaining entries on a background task, so claims must come before
 * finalizing to keep a service out of that batch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;
using static Uni.Core.Contract.GuestServices.LayerWinServices;
using Uni.Core.Interfaces;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.LayeringService.RegistryServices;

namespace Ralrelia.Guest.LayeringService.Services
{
    public class UserServicesService : IUserServicesService
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        private const string UepMountPoint = @"c:\Program Files\Ralrelia\Etc\uep_mount\";
        /// <summary>
        /// Path inside the loaded layer hive, which keeps its keys beneath Registry\Machine;
        /// ImageServicesKeyPath is the same key in the live HKLM.
        /// </summary>
        private const string UserServicesKeyPath = @"Registry\Machine\SYSTEM\ControlSet001\Services";
        private const string ImageServicesKeyPath = @"SYSTEM\ControlSet001\Services";
        private const string TempUepMountPoint = "RSD_UepMount";
        /// <summary>
        /// Default for missing DWORD values; an entry that keeps this value for ErrorControl, Type
        /// or Start is ignored.
        /// </summary>
        private const int MissingValue = 0x0FFFFFFF;

        private readonly IWindowsServiceControl _windowsServiceControl;
        private readonly ILayerSettingsService _layerSettingsService;
        private readonly IRegistryRoot _registryRoot;
        private readonly ITaskUtil _taskUtil;
        private readonly IHiveConnector _hiveConnector;
        private readonly IVolumeService _volumeService;
        private readonly IFileService _fileService;
        private readonly IFileInfoService _fileInfoService;
        /// <summary>
        /// Queued services found only in the user layer; entries build up across
        /// ProcessUserLayerServices calls and are removed only by GetStartValueForUserService, and
        /// every access is under _mutex.
        /// </summary>
        private readonly List<LayerWinService> _userServices = new List<LayerWinService>();
        private readonly object _mutex = new object();

        public UserServicesService(IWindowsServiceControl windowsServiceControl,
            ILayerSettingsService layerSettingsService,
            IRegistryRoot registryRoot,
            ITaskUtil taskUtil,
            IHiveConnector hiveConnector,
            IVolumeService volumeService,
            IFileService fileService,
            IFileInfoService fileInfoService)
        {
            _windowsServiceControl = windowsServiceControl;
            _layerSettingsService = layerSettingsService;
            _registryRoot = registryRoot;
            _taskUtil = taskUtil;
            _hiveConnector = hiveConnector;
            _volumeService = volumeService;
            _fileService = fileService;
            _fileInfoService = fileInfoService;
        }

        /// <summary>
        /// The finally block runs on every exit, including the disabled and missing-hive returns,
        /// so hive unload, dismount and mount folder removal are always attempted.
        /// </summary>
        public void ProcessUserLayerServices(string volumePath)
        {
            int userServicesCount = 0;
            string mountPoint = string.Empty;
            try
            {
                if (_layerSettingsService.UserServicesAutoStartDisabled)
                {
                    Log.Info("User services autostart is disabled.");
                    return;
                }
                
                Log.Info("Processing user layer services");

                mountPoint = MountUepVolume(volumePath);
                string regPath = $@"{TempUepMountPoint}\{UserServicesKeyPath}";
                string hiveFile = Path.Combine(mountPoint, @"Program Files\Ralrelia\Etc", "PUEPTemplate.hive");

                if (_fileInfoService.FileExists(hiveFile))
                {
                    _hiveConnector.LoadHive(hiveFile, TempUepMountPoint, RegistryHive.LocalMachine);
                }
                else
                {
                    Log.Warn($"No RSD hive found at {hiveFile}. Skipping user services processing.");
                    return;
                }

                List<LayerWinService> serviceCandidates = new List<LayerWinService>();

                using (IRegKey servicesKey = _registryRoot.LocalMachine.OpenSubKey(regPath, RegistryKeyPermissionCheck.ReadSubTree))
                {
                    if (servicesKey == null)
                    {
                        Log.Error($"Unable to open {regPath}.");
                        return;
                    }

                    string[] userServices = servicesKey.GetSubKeyNames();
                    foreach (string userService in userServices)
                    {
                        ProcessUserServiceEntry(servicesKey, userService, serviceCandidates);
                    }
                }
           
                if (serviceCandidates.Any())
                {
                    lock (_mutex)
                    {
                        _userServices.AddRange(serviceCandidates);
                        // The logged count is the size of the whole list, including unclaimed
                        // services from earlier calls; it stays 0 when this call found none.
                        userServicesCount = _userServices.Count;
                    }
                }

                Log.Info($"Discovered {userServicesCount} user layer services.");
            }
            catch (Exception ex)
            {
                Log.Error($"Caught exception: '{ex}' trying to process user layer services.");
            }
            finally
            {
                _hiveConnector.UnloadHive(TempUepMountPoint, RegistryHive.LocalMachine);
                DismountDisk(mountPoint);
                CleanUpMountPoint();
            }
        }

        private void DismountDisk(string mountPoint)
        {
            Log.Debug("DismountDisk: mountPoint '" + mountPoint + "'");
            if (!string.IsNullOrEmpty(mountPoint))
            {
                Log.InfoFormat("DismountDisk: '{0}'", mountPoint);
                _volumeService.Unmount(mountPoint);
            }
        }

        public Task FinalizeUserServices()
        {
            // This task is returned on every early exit and after an exception.
            Task copyOperationsTask = _taskUtil.FromResult<int>(0);
            try
            {
                if (_layerSettingsService.UserServicesAutoStartDisabled)
                {
                    Log.Info("User services autostart is disabled.");
                    return copyOperationsTask;
                }
                
                List<LayerWinService> userServices = new List<LayerWinService>();
                // The list is copied under the lock, so the background task works on a snapshot;
                // services claimed afterwards are still started by this batch, and the shared list
                // is not cleared.
                lock (_mutex)
                {
                    if (!_userServices.Any())
                    {
                        Log.Info("There are no user layer services to start.");
                        return copyOperationsTask;
                    }
                    userServices.AddRange(_userServices);
                }

                copyOperationsTask = _taskUtil.Run(() => StartQueuedUserServices(userServices));
            }
            catch (Exception ex)
            {
                Log.Error($"Caught exception: '{ex}' trying to prepare user services.");
            }
            // Logged once the task is scheduled; StartQueuedUserServices may still be running.
            Log.Info("User services startup work completed");
            return copyOperationsTask;
        }

        /// <summary>
        /// Adds serviceName to serviceCandidates only when it is not a delete token, has all six
        /// values, and has no key of the same name among the image's services. Any exception, such
        /// as a Start stored as a string failing the int unboxing, only skips that entry.
        /// </summary>
        private void ProcessUserServiceEntry(IRegKey servicesKey, string serviceName, List<LayerWinService> serviceCandidates)
        {
            try
            {
                if (string.IsNullOrEmpty(serviceName))
                {
                    Log.Error("Empty service name.");
                    return;
                }

                if (IsRsdDeleteToken(serviceName))
                {
                    Log.Debug($"Delete token found {serviceName}.");
                    return;
                }

                using (IRegKey serviceKey = servicesKey.OpenSubKey(serviceName, RegistryKeyPermissionCheck.ReadSubTree))
                {
                    // skip any service that does not define these properties.
                    LayerWinService userService = new LayerWinService
                    {
                        Name = serviceName,
                        DisplayName = serviceKey.GetValue("DisplayName", string.Empty) as string,
                        ImagePath = serviceKey.GetValue("ImagePath", string.Empty) as string,
                        ObjectName = serviceKey.GetValue("ObjectName", string.Empty) as string,
                        ErrorControl = (int)serviceKey.GetValue("ErrorControl", MissingValue),
                        Type = (int)serviceKey.GetValue("Type", MissingValue),
                        Start = (int)serviceKey.GetValue("Start", MissingValue)
                    };

                    // skip any service that is missing one of these properties.
                    if (string.IsNullOrEmpty(userService.DisplayName) || 
                        string.IsNullOrEmpty(userService.ImagePath) ||
                        string.IsNullOrEmpty(userService.ObjectName) || 
                        userService.ErrorControl == MissingValue || 
                        userService.Type == MissingValue || 
                        userService.Start == MissingValue)
                    {
                        Log.Debug($"Ignoring service entry '{serviceName}'");
                        return;
                    }
                
                    // skip any service that was originally installed in the image.
                    using (IRegKey applicationRegistryKey = _registryRoot.LocalMachine.OpenSubKey($@"{ImageServicesKeyPath}\{serviceName}", RegistryKeyPermissionCheck.ReadSubTree))
                    {
                        if (applicationRegistryKey == null)
                        {
                            Log.Debug($"Adding user layer service {serviceName} to autostart candidates.");
                            serviceCandidates.Add(userService);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Caught exception: '{ex}' trying to process user service '{serviceName}'.");
            }
        }

        /// <summary>
        /// Returns the queued user Start for a service of the same name, or else appLayerStart; a
        /// match is removed, so a later FinalizeUserServices skips it. E.g. app layer Start 3 with
        /// queued user Start 2 returns 2, and a second call returns 3.
        /// </summary>
        public int GetStartValueForUserService(LayerWinService service, int appLayerStart)
        {
            int userStart = appLayerStart;
            lock (_mutex)
            {
                LayerWinService userService = _userServices.Find(x => x.Name == service.Name);
                if (userService != null)
                {
                    Log.Debug($"Found service {service.Name}. Layer Start value {service.Start}, User {userService.Start}.");
                    userStart = userService.Start;
                    _userServices.RemoveAll(x => x.Name == service.Name);
                }
            }
            return userStart;
        }

        private void StartQueuedUserServices(List<LayerWinService> services)
        {
            try
            {
                if (services.Count == 0)
                {
                    Log.Info("There are no user layer services to start.");
                    return;
                }

                services.ForEach(x =>
                {
                    try
                    {
                        Log.Info($"Trying to create and start the service '{x.Name}'.");

                        // Start 0 or 1 is created as 2; e.g. a queued Start 1 is created with 2
                        // and, since it is not 3 or 4, also started. Start 3 or 4 is created with
                        // that value and left stopped.
                        uint startOfService = (uint)x.Start;
                        if (startOfService == 0 || startOfService == 1)
                        {
                            Log.Info($"Service '{x.Name}' has a start value of {x.Start}. Setting it to 2.");
                            startOfService = 2;
                        }

                        _windowsServiceControl.CreateService(x.Name, x.DisplayName, x.ImagePath, (uint)x.Type, startOfService, (uint)x.ErrorControl, x.ObjectName);
                        Log.Info($"Successfully created the service '{x.Name}'.");

                        if (x.Start != 4 && x.Start != 3)
                        {
                            // 30 * 1000 is passed as the wait limit for the start.
                            _windowsServiceControl.StartService(x.Name, 30 * 1000, false);
                            Log.Info($"Successfully started the service '{x.Name}'.");
                        }
                        else
                        {
                            Log.Debug($"Installed but not starting the service '{x.Name}'");
                        }
                    }
                    catch (Exception)
                    {
                        // The exception itself is not logged, and one failing service does not
                        // stop the loop.
                        Log.Info($"Skipping the service '{x.Name}' due to internal error. It is likely not configured properly.");
                    }
                });
            }
            catch (Exception ex)
            {
                Log.ErrorFormat($"Caught exception: '{ex}' trying to start user services.");
            }
        }

        /// <summary>
        /// Names ending in RsdRegistryConstants.Replacement are delete tokens, not real services.
        /// </summary>
        private bool IsRsdDeleteToken(string name)
        {
            return name.EndsWith(RsdRegistryConstants.Replacement);
        }

        private string MountUepVolume(string volumePath)
        {
            Log.Info("Mounting user layer '" + volumePath + "' at '" + UepMountPoint + "'");
            MakeMountPoint(UepMountPoint);
            return _volumeService.Mount(volumePath, UepMountPoint);
        } 

        /// <summary>
        /// Removing the folder first means a folder left from an earlier mount is replaced by a new
        /// empty one before Mount uses it.
        /// </summary>
        private void MakeMountPoint(string folderPath)
        {
            RemoveMountPoint(folderPath);
            Log.Debug("Creating mount point '" + folderPath + "'");
            _fileService.CreateDirectory(folderPath);
        }

        private void RemoveMountPoint(string folderPath)
        {
            Log.Info("Removing mount point '" + folderPath + "'");
            if (_fileInfoService.DirectoryExists(folderPath))
            {
                _fileInfoService.DirectoryDelete(folderPath);
            }
        }

        private void CleanUpMountPoint()
        {
            RemoveMountPoint(UepMountPoint);
        }
    }
}
