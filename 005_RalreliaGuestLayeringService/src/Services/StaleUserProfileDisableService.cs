/*
 * For the mode in its attribute, retires a user's existing local profile unless a settings flag
 * turns this off. It looks up the user's SID in the ProfileList registry key, moves the profile
 * folder aside to a numbered backup name, then deletes the SID's registry entry. Any exception in
 * the whole sequence is logged as a warning rather than thrown.
 */
using System;
using System.Reflection;
using Microsoft.Win32;
using Ralrelia.Guest.Core.RegistryDefinitions;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.LayeringService.Installers.MachineIdentity;
using Ralrelia.Guest.LayeringService.Interfaces;
using Uni.Core.Contract;
using Uni.Core.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    [SupportedLayeringModes(ElasticLayerMode.Full)]
    public class StaleUserProfileDisableService : IStaleUserProfileDisableService
    {
        static private readonly log4net.ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IFileService _fileService;
        private readonly IRegistryRoot _registryRoot;
        private readonly ILayerSettingsService _layerSettingsService;

        public StaleUserProfileDisableService(
            IFileService fileService,
            IRegistryRoot registryRoot,
            ILayerSettingsService layerSettingsService)
        {
            _fileService = fileService;
            _registryRoot = registryRoot;
            _layerSettingsService = layerSettingsService;
        }

        public void ProcessUserProfile(IWindowsId windowsId)
        {
            // Either setting skips all work; the log line records both values.
            if (_layerSettingsService.StaleUserProfileCleanupDisabled || _layerSettingsService.FsLogixProfilesEnabled)
            {
                Log.InfoFormat("Stale user profile cleanup is disabled - {0} or FsLogix Profiles are enabled {1}.", _layerSettingsService.StaleUserProfileCleanupDisabled, _layerSettingsService.FsLogixProfilesEnabled);
                return;
            }

            try
            {
                using (var diskKey = _registryRoot.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList", RegistryKeyPermissionCheck.ReadWriteSubTree)
                    .As<IDisposableDictionary<string, IUserProfileKey>>(true))
                {
                    IUserProfileKey userKey;
                    // A SID with no profile entry leaves the registry and disk untouched. When the
                    // entry exists, it is removed even if no backup name worked, because
                    // RenameProfileDirectory only logs that case.
                    if (!diskKey.TryGetValue(windowsId.Sid, out userKey))
                    {
                        return;
                    }

                    // Here, we're going to rename the profile folder in C:\Users to a backup name - this will prevent Windows from
                    // asking if the user might potentially be using another PC or something. They still can, of course, but the
                    // dialog won't pop up every single time.
                    //
                    // More information here: http://superuser.com/questions/1001801/whats-the-use-of-windows-old-userprofile-directories-introduced-with-the-v
                    RenameProfileDirectory(userKey.ProfileImagePath);

                    // We're going to delete the key from the profile list hive. This will orphan the key, allowing a new one
                    // to be created by the startup process.
                    diskKey.Remove(windowsId.Sid);
                }
            }
            catch(Exception e)
            {
                // The ?. lets the warning be written even when windowsId itself is null.
                Log.WarnFormat("Exception while trying to disable the existing profile for '{0}'. Current user profile may be corrupted. Details {1}", windowsId?.Sid, e);
            }
        }

        private string GetBackupProfileImagePath(string profileImagePath, int attempt)
        {
            // Appends .AL and the attempt number, so C:\Users\name with attempt 2 becomes
            // C:\Users\name.AL2.
            return string.Format("{0}.AL{1}", profileImagePath, attempt);
        }

        /// <summary>
        /// Returns false instead of throwing when the move fails, letting the caller try the next
        /// number.
        /// </summary>
        private bool TryRenameProfileDirectory(string profileImagePath, int attempt)
        {
            var oldImagePath = GetBackupProfileImagePath(profileImagePath, attempt);

            try
            {
                _fileService.MoveDirectory(profileImagePath, oldImagePath);
                Log.InfoFormat("Moved existing profile directory '{0}' to '{1}'", profileImagePath, oldImagePath);
                return true;
            }
            catch (Exception e)
            {
                Log.WarnFormat("Exception while trying to rename existing profile directory '{0}' to '{1}'. Details {2}", profileImagePath, oldImagePath, e);
            }
            return false;
        }

        private void RenameProfileDirectory(string profileImagePath)
        {
            // A null path or a folder that does not exist means there is nothing to move.
            if (profileImagePath == null) return;
            if (!_fileService.DirectoryExists(profileImagePath)) return;

            // Numbers 0 to 999 are tried in order, and a number is skipped when its name already
            // exists or its move fails. For example, with name.AL0 present and name.AL1 absent,
            // the folder is moved to name.AL1 and the loop returns.
            const int maxAttempts = 1000;
            for (int i = 0; i < maxAttempts; i++)
            {
                var oldImagePath = GetBackupProfileImagePath(profileImagePath, i);
                if (_fileService.DirectoryExists(oldImagePath))
                {
                    continue;
                }

                if (!TryRenameProfileDirectory(profileImagePath, i))
                {
                    continue;
                }

                return;
            }
            // Reached only when all 1000 numbers were taken or failed; the folder stays where it
            // was.
            Log.WarnFormat("Still unable to rename existing profile directory '{0}' after '{1}' attempts. Current user profile may be corrupted.", profileImagePath, maxAttempts);
        }
    }
}
