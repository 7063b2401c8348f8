/*
 * Temporarily mounts a user layer volume at a fixed folder and loads its registry hive.
 * MountUepVolume recreates the folder, mounts the volume, and records the mount path in
 * _uepMountPath. It returns a disposable that unmounts, deletes the folder, and clears the path.
 * LoadUepHive works only while that path is set. It loads the layer's hive under a temporary HKLM
 * key when the file is readable and returns a disposable that unloads the hive only if it was
 * loaded. MountUepVolume therefore has to run before LoadUepHive.
 */
using System;
using Ralrelia.Guest.Core.Services.Interfaces;
using Uni.Core.Interfaces;
using Ralrelia.Guest.LayeringService.RegistryServices;
using Microsoft.Win32;
using log4net;
using System.IO;
using System.Reflection;
using Ralrelia.Guest.LayeringService.Installers.MachineIdentity;
using Uni.Core.Base;
using Uni.Core.Contract;

namespace Ralrelia.Guest.LayeringService.Services
{
    [SupportedLayeringModes(new ElasticLayerMode[] {ElasticLayerMode.ElasticLayer})]
    public class UserLayerPreFileSystemMountService : IUserLayerPreFileSystemMountService
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        private readonly IFileService _fileService;
        private readonly IVolumeService _volumeService;
        private readonly IHiveConnector _hiveConnector;
        
        // A non-empty value means a volume is mounted. It blocks a second mount and enables
        // LoadUepHive.
        private string _uepMountPath;

        public const string UepMountPoint = "c:\\Program Files\\Ralrelia\\Etc\\uep_mount\\";
        public const string TempUepMountPoint = "RSD_UepMount";

        public UserLayerPreFileSystemMountService(IFileService fileService, IVolumeService volumeService, IHiveConnector hiveConnector)
        {
            _fileService = fileService;
            _volumeService = volumeService;
            _hiveConnector = hiveConnector;
        }
        
        public IDisposable MountUepVolume(string volumePath)
        {
            // A second mount without disposing the first logs an error and returns a scope with an
            // empty string and no action. The earlier mount stays in place.
            if (!string.IsNullOrEmpty(_uepMountPath))
            {
                Log.ErrorFormat("Attempting to mount Uep volume before it was unmounted.");
                return ScopedAction.Create<string>("", null);
            }

            Log.DebugFormat("Mounting user layer '{0}' at '{1}'", volumePath, UepMountPoint);

            // Any existing folder at the mount point is deleted recursively before the mount.
            MakeMountPoint(UepMountPoint);
            // The path returned by Mount is stored and later handed to DismountDisk. The constant
            // is not used for that.
            _uepMountPath = _volumeService.Mount(volumePath, UepMountPoint);
            return ScopedAction.Create(_uepMountPath, DismountDisk);
        }
        
        public IDisposable LoadUepHive()
        {
            bool successfullyLoadedHive = false;

            if (string.IsNullOrEmpty(_uepMountPath))
            {
                Log.ErrorFormat("User layer is not mounted. Exiting.");
                // Returns a false scope when nothing is mounted, so its disposal unloads nothing.
                return ScopedAction.Create(false, null);
            }

            string pathToUepHiveFile = Path.Combine(_uepMountPath, @"Program Files\Ralrelia\Etc", "PUEPTemplate.hive");
            if (_fileService.FileExistsAndCanRead(pathToUepHiveFile))
            {
                _hiveConnector.LoadHive(pathToUepHiveFile, TempUepMountPoint, RegistryHive.LocalMachine);
                successfullyLoadedHive = true;
            }
            else
            {
                Log.Warn($"No RSD hive found at {pathToUepHiveFile}.");
            }

            // The loaded flag travels with the scope, so disposing it after a missing hive does
            // nothing.
            return ScopedAction.Create(successfullyLoadedHive, b =>
            {
                if (!b) return;
                Log.DebugFormat("Unloading hive at {0}", TempUepMountPoint);
                _hiveConnector.UnloadHive(TempUepMountPoint, RegistryHive.LocalMachine);
            });
        }

        // An empty mount point returns early and leaves _uepMountPath as it was.
        private void DismountDisk(string mountPoint)
        {
            if (string.IsNullOrEmpty(mountPoint))
            {
                return;
            }
            
            Log.DebugFormat("DismountDisk: '{0}'", mountPoint);

            _volumeService.Unmount(mountPoint);
            RemoveMountPoint(mountPoint);
            // Clearing the path lets MountUepVolume run again.
            _uepMountPath = null;
        }

        private void MakeMountPoint(string folderPath)
        {
            // Removing the folder first means no leftover contents remain under the new mount
            // point.
            RemoveMountPoint(folderPath);
            Log.DebugFormat("Creating mount point '{0}'", folderPath);
            _fileService.CreateDirectory(folderPath);
        }

        private void RemoveMountPoint(string folderPath)
        {
            Log.DebugFormat("Removing mount point '{0}'", folderPath);
            if (_fileService.DirectoryExists(folderPath))
            {
                // The delete is recursive.
                _fileService.DeleteDirectory(folderPath, true);
            }
        }
    }
}
