/*
 * Copies replacement driver and service binaries from the layer repository's DriverTest or
 * DriverUpdate folder, chosen by OS bitness, into their system locations when a user layer is
 * attached. UpdateDrivers returns early when neither folder holds files, logs the current version
 * of each of five fixed binaries, then picks a preference: from the user layer's own template hive
 * for an existing layer, or from the live image registry for a new one. DriverUpdater applies that
 * preference to each binary, and UpdateLocator performs the copy: always for test sources, and for
 * update sources only when the source version is not older than the destination.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Uni.Core.Base.Extensions;
using Microsoft.Win32;
using Uni.Core.Interfaces;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.LayeringService.Installers.MachineIdentity;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.LayeringService.RegistryServices;

namespace Ralrelia.Guest.LayeringService.Services
{
    [SupportedLayeringModes(Uni.Core.Contract.ElasticLayerMode.Public, Uni.Core.Contract.ElasticLayerMode.Hybrid)]
    public class UserLayerUpdateService : IUserLayerUpdateService
    {
        /// <summary>
        /// Values 0 to 3 match the DWORD stored in DriverUpdatePreference, as mapped in
        /// GetPreference; -1 marks a preference that was not found or could not be read.
        /// </summary>
        private enum UserUpdatePreference
        {
            DriverUpdateInvalid = -1,
            DriverUpdateOptOut = 0,
            DriverUpdateOnly = 1,
            DriverTestOnly = 2,
            DriverTestOrUpdate = 3
        }
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);
        private readonly IFileService _fileService;
        private readonly ILayerSettingsService _settingsService;
        private readonly IVolumeService _volumeService;
        private readonly IHiveConnector _hiveConnector;
        private readonly IRegistryRoot _registryRoot;
        private readonly IEnvironment _environment;
        private const string DriverPath = @"c:\windows\system32\drivers";
        private const string ServicePath = @"c:\program files\ralrelia\uniservice";
        /// <summary>
        /// Value name read by GetPreference, both under the user layer's ULayer key and under the
        /// image's ULayer key.
        /// </summary>
        private const string PreferenceValueName = @"DriverUpdatePreference";
        public UserLayerUpdateService(IFileService filePassthrough, ILayerSettingsService settingsService, IVolumeService volumeService, IHiveConnector hiveConnector, IRegistryRoot registryRoot, IEnvironment environment)
        {
            _fileService = filePassthrough;
            _settingsService = settingsService;
            _volumeService = volumeService;
            _hiveConnector = hiveConnector;
            _registryRoot = registryRoot;
            _environment = environment;
        }

        /// <summary>
        /// volumePath is mounted only when newUserLayerCreated is false, and windowsId is used only
        /// in the opt-out log message.
        /// </summary>
        public void UpdateDrivers(string volumePath, IWindowsId windowsId, bool newUserLayerCreated)
        {
            UserUpdatePreference pref;
            // Each row is {file name, destination directory}; GetUpperBound(0) is 4, so both loops
            // below visit all five rows.
            string[,] driversToCheck = new[,] { { "unikcdrv.sys", DriverPath}, { "uniinitlog.sys", DriverPath }, { "unifltr.sys", DriverPath }, { "unirsd.sys", DriverPath }, { "uniservice.exe", ServicePath } };

            // DriverUpdater builds the same folder paths again for each binary; e.g. on a 64-bit
            // OS the test folder is LayerRepositoryPath\DriverTest\x64.
            string testPath = Path.Combine(_settingsService.LayerRepositoryPath, "DriverTest", _environment.Is64BitOperatingSystem ? "x64" : "x32");
            string updatePath = Path.Combine(_settingsService.LayerRepositoryPath, "DriverUpdate", _environment.Is64BitOperatingSystem ? "x64" : "x32");

            // Get out fast if it is disabled
            try
            {
                // Returns only when both folders are missing or empty; if either has at least one
                // top-level file, processing continues even if that file is not one of the five
                // names.
                if ( (!_fileService.DirectoryExists(testPath) ||
                    _fileService.DirectoryEnumerateFiles(testPath, "*", SearchOption.TopDirectoryOnly).IsNullOrEmpty()) )
                { 
                    if (!_fileService.DirectoryExists(updatePath) ||
                        _fileService.DirectoryEnumerateFiles(updatePath, "*", SearchOption.TopDirectoryOnly).IsNullOrEmpty())
                    {
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from the existence or enumeration checks ends the update before
                // any version is logged or any file is copied.
                Log.ErrorFormat("Exception during checks for exists or enumerate for processing for '{0}' and {1}. No updates will be done: '{2}'", testPath, updatePath, e);
                return;
            }

            // Versions are logged before any copy, so the log shows the state of every binary
            // before the update.
            for (int count = 0; count <= driversToCheck.GetUpperBound(0); count++)
            {
                var driverName = driversToCheck[count, 0];
                var path = driversToCheck[count, 1];
                ReportCurrentVersion(driverName, path);
            }

            // GetImagePreference can return DriverUpdateInvalid here, and DriverUpdater then
            // treats it like DriverUpdateOnly because it is neither opt-out nor a test mode.
            if (!newUserLayerCreated)
            {
                pref = GetUserPreference(volumePath);
            }
            else
            {
                pref = GetImagePreference();
            }

            for (int count = 0; count <= driversToCheck.GetUpperBound(0); count++)
            {
                var driverName = driversToCheck[count, 0];
                var destPath = driversToCheck[count, 1];
                DriverUpdater(driverName, destPath, windowsId, pref);
            }
        }

        /// <summary>
        /// Mounts the user layer volume, loads its PUEPTemplate.hive under HKLM\Rsd_Temp and reads
        /// the user's stored choice; it falls back to the image preference and then to
        /// DriverUpdateOnly, so the result is never DriverUpdateInvalid.
        /// </summary>
        private UserUpdatePreference GetUserPreference(string volumePath)
        {
            bool hiveLoaded = false;
            string mountPoint = null;
            UserUpdatePreference pref = UserUpdatePreference.DriverUpdateInvalid;
            const string uepMount = @"C:\Program Files\Ralrelia\Etc\uep_mount\";

            try
            {
                // an accident could cause uepmount to be mouth without being unmounted - cleanup previous instance first
                if (_fileService.DirectoryExists(uepMount))
                {
                    // The recursive delete clears a folder left from an earlier run, so Mount gets
                    // a freshly created empty folder.
                    _fileService.DeleteDirectory(uepMount, true);
                }
                _fileService.CreateDirectory(uepMount);

                mountPoint = _volumeService.Mount(volumePath, uepMount);

                // The hive path is built from the path Mount returned, not from uepMount.
                string hiveUEP = Path.Combine(mountPoint, @"Program Files\Ralrelia\Etc\PUEPTemplate.hive");
                if (_fileService.FileExistsAndCanRead(hiveUEP))
                {
                    _hiveConnector.LoadHive(hiveUEP, "Rsd_Temp", RegistryHive.LocalMachine);
                    hiveLoaded = true;
                }

                if (hiveLoaded)
                {
                    // The template hive holds its keys beneath Registry\Machine, so once it is
                    // loaded as Rsd_Temp the machine SOFTWARE key sits at this deeper path.
                    var regKeyPath = @"Rsd_Temp\Registry\Machine\SOFTWARE\Ralrelia\ULayer";
                    UserUpdatePreference checkLocation = GetPreference(regKeyPath);
                    if (checkLocation != UserUpdatePreference.DriverUpdateInvalid)
                    {
                        pref = checkLocation;
                        Log.InfoFormat("User's DriverUpdatePreference is '{0}'", pref.ToString());
                    }
                }

                // if it has not been sucessfully gotten as yet, grab the image version
                if (pref == UserUpdatePreference.DriverUpdateInvalid)
                {
                    pref = GetImagePreference();
                }
            }
            catch (Exception e)
            {
                // An exception leaves pref as far as it was set; if it is still invalid it gets
                // the default below, not the image value.
                Log.ErrorFormat("Exception during GetUserPreference processing for '{0}': '{1}'", uepMount, e);
            }
            finally
            {
                // The hive is unloaded before the volume holding its file is unmounted; hiveLoaded
                // and a non-empty mountPoint limit cleanup to the steps that succeeded.
                if (hiveLoaded)
                {
                    _hiveConnector.UnloadHive("Rsd_Temp", RegistryHive.LocalMachine);
                }
                if (!string.IsNullOrEmpty(mountPoint))
                {
                    _volumeService.Unmount(mountPoint);
                }
            }

            // make sure this is set to a valid value
            if (pref == UserUpdatePreference.DriverUpdateInvalid)
            {
                pref = UserUpdatePreference.DriverUpdateOnly; // default value
                Log.InfoFormat("Applying default DriverUpdatePreference of '{0}'", pref.ToString());
            }

            return pref;
        }

        /// <summary>
        /// Reads HKLM\SOFTWARE\Ralrelia\ULayer of the running image; unlike GetUserPreference it
        /// applies no default and may return DriverUpdateInvalid.
        /// </summary>
        private UserUpdatePreference GetImagePreference()
        {
            UserUpdatePreference pref = UserUpdatePreference.DriverUpdateInvalid;

            // now, get the rsd image's DriverUpdatePreference (essentially defines policy on new user layers). Use that.
            var regKeyPath = @"SOFTWARE\Ralrelia\ULayer";
            UserUpdatePreference checkImage = GetPreference(regKeyPath);
            if (checkImage != UserUpdatePreference.DriverUpdateInvalid)
            {
                pref = checkImage;
                Log.InfoFormat("Image's DriverUpdatePreference is '{0}'", pref.ToString());
            }

            return pref;
        }

        /// <summary>
        /// Returns the DriverUpdatePreference from the registery. If it it not DriverUpdateInvalid, it will be one of: DriverUpdateOnly, DriverTestOnly, DriverTestOrUpdate, DriverUpdateOptOut
        /// </summary>
        /// <param name="keyPath">The path to the ULayer reg key</param>
        /// <returns>DriverUpdateInvalid if value not found or bad value found, otherwise the value of DriverUpdatePreference</returns>
        private UserUpdatePreference GetPreference(string keyPath)
        {
            UserUpdatePreference retval = UserUpdatePreference.DriverUpdateInvalid;

            // A null key or an absent value leaves retval as DriverUpdateInvalid.
            using (IRegKey registryKey = _registryRoot.LocalMachine.OpenSubKey(keyPath, RegistryKeyPermissionCheck.ReadSubTree))
            {
                var preferenceValue = registryKey?.GetValue(PreferenceValueName);
                if (preferenceValue != null)
                {
                    try
                    {
                        // A number outside 0 to 3, e.g. 5, leaves DriverUpdateInvalid; a value
                        // Convert cannot turn into a uint, such as a negative int or a non-numeric
                        // string, throws, is logged, and also leaves it invalid.
                        uint val = Convert.ToUInt32(preferenceValue);
                        if (val == 1)
                        {
                            retval = UserUpdatePreference.DriverUpdateOnly;
                        }
                        else if (val == 2)
                        {
                            retval = UserUpdatePreference.DriverTestOnly;
                        }
                        else if (val == 3)
                        {
                            retval = UserUpdatePreference.DriverTestOrUpdate;
                        }
                        else if (val == 0)
                        {
                            retval = UserUpdatePreference.DriverUpdateOptOut;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.ErrorFormat("Exception Getting the preference from the registry, defaulting to invalid : '{0}'", e);
                    }
                }
            }

            return retval;
        }
        /// <summary>
        /// Logging only; errors are caught so an unreadable file never stops UpdateDrivers.
        /// </summary>
        private void ReportCurrentVersion(string driverName, string path)
        {
            try
            {
                var destName = Path.Combine(path, driverName);
                if (_fileService.FileExistsAndCanRead(destName))
                {
                    var versionStr = _fileService.GetFileVersionString(destName);
                    Log.InfoFormat("Current version of '{0}' is '{1}'", destName, versionStr);
                }
                else
                {
                    Log.WarnFormat("Driver '{0}' not found", destName); // this is a warning because something is wrong - the driver should exists
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Exception during ReportCurrentVersion for '{0}' : '{1}'", driverName, e);
            }
        }

        /// <summary>
        /// Opt-out stops at once, DriverTestOnly tries only the test folder, DriverTestOrUpdate
        /// tries the test folder and then the update folder, and every other value, including
        /// DriverUpdateInvalid, tries only the update folder.
        /// </summary>
        private void DriverUpdater(string driverName, string destPath, IWindowsId windowsId, UserUpdatePreference pref)
        {
            try
            {
                if (pref == UserUpdatePreference.DriverUpdateOptOut)
                {
                    Log.InfoFormat("User '{0}' has opted-out of driver updates", windowsId.Name);
                    return;
                }

                // See if it is disabled (i.e., start == 4). The SYSTEM driver name is the driverName w/o the extension
                var systemDriverName = driverName;
                var period = driverName.IndexOf(".", StringComparison.OrdinalIgnoreCase);
                if (period != -1)
                {
                    systemDriverName = driverName.Substring(0, period);
                }
                var path = @"SYSTEM\CurrentControlSet\services\" + systemDriverName;

                using (IRegKey registryKey = _registryRoot.LocalMachine.OpenSubKey(path, RegistryKeyPermissionCheck.ReadSubTree))
                {
                    // If the key isn't there then this will just short circuit
                    var startValue = registryKey?.GetValue("Start");
                    // A readable Start other than 4 blocks the update, e.g. Start 1 logs and
                    // returns; Start 4, a missing key or a missing value lets the copy go ahead.
                    if (startValue != null)
                    {
                        uint val = Convert.ToUInt32(startValue);
                        if (val != 4)
                        {
                            Log.InfoFormat("Driver '{0}' has start value '{1}' and cannot be updated", driverName, val);
                            return;
                        }
                    }
                }

                // check the 'test location first
                var osTest = _environment.Is64BitOperatingSystem;

                if (pref == UserUpdatePreference.DriverTestOnly || pref == UserUpdatePreference.DriverTestOrUpdate)
                {
                    var testLocator = Path.Combine(_settingsService.LayerRepositoryPath, "DriverTest", (osTest) ? "x64" : "x32");
                    // A successful test copy ends the work; DriverTestOnly also ends here when
                    // nothing was copied, so it never falls back to the update folder.
                    if (UpdateLocator(testLocator, destPath, driverName, true) || pref == UserUpdatePreference.DriverTestOnly)
                        return;
                }

                var locator = Path.Combine(_settingsService.LayerRepositoryPath, "DriverUpdate", ((osTest) ? "x64" : "x32"));
                UpdateLocator(locator, destPath, driverName, false);
            }
            catch (Exception e)
            {
                // Catching errors for each binary lets the remaining rows of driversToCheck still
                // run after one fails.
                Log.ErrorFormat("Exception during DriverUpdater for '{0}' : '{1}'", driverName, e);
            }
        }

        /// <summary>
        /// Copies sourcePath\driverName over destPath\driverName, overwriting it, and returns true
        /// only when a copy was made; a missing source folder or an unreadable source file returns
        /// false. With ignoreVersion set the copy ignores versions; otherwise both version strings
        /// must parse and the source must not be older.
        /// </summary>
        private bool UpdateLocator(string sourcePath, string destPath, string driverName, bool ignoreVersion)
        {
            var destName = Path.Combine(destPath, driverName);
            bool retval = false;

            if (_fileService.DirectoryExists(sourcePath))
            {
                var srcName = Path.Combine(sourcePath, driverName);
                if (_fileService.FileExistsAndCanRead(srcName))
                {
                    var destVersion = _fileService.GetFileVersionString(destName);
                    string srcVersion = _fileService.GetFileVersionString(srcName);

                    if (ignoreVersion)
                    {
                        _fileService.FileCopy(srcName, destName, true);
                        Log.InfoFormat("Updated driver '{0}' to version '{1}' using '{2}'", driverName, srcVersion, srcName);
                        retval = true;
                    }
                    else
                    {
                        if (((string)srcVersion).IsNullOrEmpty() ||
                            ((string)destVersion).IsNullOrEmpty())
                        {
                            // The source is checked first, so when both strings are empty the
                            // message names the source.
                            Log.InfoFormat((srcVersion).IsNullOrEmpty() ? "Update source '{0}' unacceptable because there was no version string found" : "Update destination '{0}' unacceptable because there was no version string found", srcName);
                        }
                        else
                        {
                            Match srcMatch = Regex.Match(srcVersion, @"(\d+.\d+.\d+.\d+)(-\d+)?");
                            Match destMatch = Regex.Match(destVersion, @"(\d+.\d+.\d+.\d+)(-\d+)?");
                            if (!srcMatch.Success)
                            {
                                Log.InfoFormat("Update source '{0}' unacceptable version format '{1}'", srcName, srcVersion);

                            }
                            else if (!destMatch.Success)
                            {
                                Log.InfoFormat("Update destination '{0}' unacceptable version format '{1}'", destName, destVersion);
                            }
                            else
                            {
                                var srcV = srcMatch.Groups[1].ToString();
                                var destV = destMatch.Groups[1].ToString();

                                string[] srcNumsV = srcV.Split('.');
                                string[] destNumsV = destV.Split('.');
                                ulong w1 = Convert.ToUInt64(srcNumsV[0]);
                                ulong x1 = Convert.ToUInt64(srcNumsV[1]);
                                ulong y1 = Convert.ToUInt64(srcNumsV[2]);
                                ulong z1 = Convert.ToUInt64(srcNumsV[3]);

                                ulong w2 = Convert.ToUInt64(destNumsV[0]);
                                ulong x2 = Convert.ToUInt64(destNumsV[1]);
                                ulong y2 = Convert.ToUInt64(destNumsV[2]);
                                ulong z2 = Convert.ToUInt64(destNumsV[3]);

                                if (w1 > w2 ||
                                    (w1 >= w2 && x1 > x2) ||
                                    (w1 >= w2 && x1 >= x2 && y1 > y2) ||
                                    (w1 >= w2 && x1 >= x2 && y1 >= y2 && z1 >= z2))
                                {
                                    _fileService.FileCopy(srcName, destName, true);
                                    Log.InfoFormat("Updated driver '{0}' to version '{1}' using '{2}'", driverName, srcVersion, srcName);
                                    retval = true;
                                }
                                else
                                {
                                    Log.InfoFormat("Update '{0}' version '{1}' will not be used", srcName, srcVersion);
                                }
                            }
                        }
                    }
                }
            }

            return retval;
        }
    }
}
