using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Uni.Core;
using Uni.Core.Contract;
using Uni.Core.Interfaces;
using Uni.Core.LayerAnalysis;
using Uni.Core.Lifecycle;
using Uni.Core.Resources;
using Ralrelia.Guest.Core.Registry;
using System.Security.Cryptography;
using Ralrelia.Guest.Core.Services;
using Microsoft.Win32;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.LayeringService.RegistryServices;
using Ralrelia.Guest.LayeringService.Services;
using System.Security.Principal;
using System.Diagnostics;
using Uni.Core.Base.Extensions;
using Uni.Core.Contract.Results;
using Uni.Core.Handlers.Exceptions;
using Ralrelia.Guest.LayeringService.Installers.MachineIdentity;
using Ralrelia.Guest.Core.Services.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    [SupportedOsTypes(OSType.Windows10 , OSType.Windows10x64 , OSType.Windows10_WithOffice, OSType.Windows10x64_WithOffice, OSType.Windows10_WithOfficeBeta, OSType.Windows10x64_WithOfficeBeta)]
    [SupportedLayeringModes(Uni.Core.Contract.ElasticLayerMode.V2_Integrated)]
    public class Windows10UserLayerPostMountService : IUserLayerPostMountService
    {
        /// <summary>
        /// This is the name of the per-user flag file checked by GetManualCleanupFlag.
        /// </summary>
        public const string ForceProcessMoveDBFile = "UserLayer_Process_MoveDB.txt";
        /// <summary>
        /// This is the live system drive, as opposed to the mounted layer path. Search-index, hash,
        /// Default-profile and StateRepository-Deployment operations use it.
        /// </summary>
        private const string PathRoot = "C:\\";

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Event-log entries go through a separate logger name prefixed with "Event.", so logging
        /// configuration can route them apart from the diagnostic log.
        /// </summary>
        private static readonly ILog EventLog = LogManager.GetLogger("Event." + MethodBase.GetCurrentMethod().DeclaringType);

        //Keys to remove from the UsrClass hive when early release software is installed
        private static readonly string[] Win10UsrClassAnniversaryEditionKeyScrubList = new[]
        {
            "Local Settings\\Software\\Microsoft\\Windows\\CurrentVersion\\AppModel\\Repository",
            "Local Settings\\Software\\Microsoft\\Windows\\CurrentVersion\\AppModel\\SystemAppData"
        };

        //Directory to scrub on every processing of Win10 User Layers
        private static readonly string[] Win10SearchIndexerDirScrubList = new[]
        {
            "ProgramData\\Microsoft\\Search\\Data\\Applications\\Windows"
        };

        //File to scrub while processing Win10 User Layers at logon
        private static readonly string[] Win10LogonDelTokenFileScrubList = new[]
        {
            "Windows\\Procmon.pmb"
        };

        //Keys to scrub from the default hive when resetting store apps
        private static readonly string[] Win10ResetStoreAppsRsdKeyScrubList = new[]
        {
            "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\AppModel",
            "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Appx"
        };

        //Directories to scrub while processing Win10 User Layers for resetting store apps
        private static readonly string[] Win10ResetStoreAppsDirScrubList = new[]
        {
            "ProgramData\\Microsoft\\Windows\\AppRepository"
        };

        //Files to scrub in the user profile when resetting store apps
        private static readonly string[] Win10ResetStoreAppsFileScrubList = new[]
        {
            "AppData\\Local\\Packages\\Microsoft.Windows.StartMenuExperienceHost_cw5n1h2txyewy\\TempState\\StartUnifiedTileModelCache.dat"
        };

        //Directories to scrub for AADs applicable to all users
        private static readonly string[] Win10AzureActiveDirectoryDirScrubList = new[]
        {
            "AppData\\Local\\Packages\\Microsoft.Windows.CloudExperienceHost_cw5n1h2txyewy",
            "AppData\\Local\\Packages\\*\\AC\\TokenBroker",
            "AppData\\Local\\Microsoft\\TokenBroker",
            "AppData\\Local\\Microsoft\\Windows\\CloudAPCache"
        };

        //Additional directories to scrub for AADs applicable when AAD user is the only active user
        private static readonly string[] Win10OptionalAzureActiveDirectoryDirScrubList = new[]
        {
            "AppData\\Local\\Packages\\Microsoft.AAD.BrokerPlugin_cw5n1h2txyewy"
        };

        //Keys to scrub for AADs
        private static readonly string[] Win10AzureActiveDirectoryNtuserKeyScrubList = new[]
        {
            "SOFTWARE\\Microsoft\\IdentityCRL",
            "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\AAD",
            "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\WorkplaceJoin"
        };

        //Directory whose delete-tokens are scrubbed for upgrade
        private static readonly string[] Win10UpgradeDelTokenScrubList = new[]
        {
            "Program Files\\WindowsApps"
        };

        /// <summary>
        /// Path list relative to "C:\Program Files\WindowsApps" dir. Will be used to calculate the 
        /// hash changes of the appropriate files indicating a version change. Use * to match any part of the
        /// name, could be a version number.
        /// </summary>
        private static readonly string[] Win10AppxHashablePatternList = new[]
        {
             @"Program Files\WindowsApps\MSTeams_*_x86__8wekyb3d8bbwe"
            ,@"Program Files\WindowsApps\MSTeams_*_x64__8wekyb3d8bbwe"
            ,@"Program Files\WindowsApps\Microsoft.OutlookForWindows_*_x86__8wekyb3d8bbwe"
            ,@"Program Files\WindowsApps\Microsoft.OutlookForWindows_*_x64__8wekyb3d8bbwe"
        };
        
        //Directory to scrub while processing Win10 User Layers for major OS upgrade
        private static readonly string[] Win10UpgradeDirScrubList = new[]
        {
            "Windows\\SystemApps"
        };
        
        //Files to scrub unconditionally on image layer processing for major OS upgrade
        private static readonly string[] Win10UpgradeFileScrubList = new[]
        {
            "Windows\\PrintDialog\\*.xml",
            "Windows\\Miracastview\\*.xml",
            "Windows\\ImmersiveControlPanel\\*.xml",
            "Windows\\HoloShell\\*.xml"
        };
        
        //Files to scrub unconditionally on image layer processing for major OS upgrade
        //Appx StateRepository-Deployment is invalid after every release.
        private static readonly string[] Win10UpgradeFileScrubAllList = new[]
        {
            @"ProgramData\Microsoft\Windows\AppRepository\StateRepository-Deployment.*"
        };

        //Files to scrub additionally for upgrades at v1703 or later
        private static readonly string[] Win10MajorUpgradeToCreatorsFileScrubList = new[]
        {
            @"ProgramData\Microsoft\Windows\AppRepository\StateRepository-Machine.*"
        };

        //Directory to scrub while processing Win10 User Layers for major OS upgrade
        private static readonly string[] Win10MajorUpgradeUserDirScrubList = new[]
        {
            "AppData\\Local\\Temp",
            "AppData\\Local\\Microsoft\\Windows\\Explorer",
            "AppData\\Local\\Microsoft\\Windows\\1033",
            "AppData\\Local\\Microsoft\\Windows\\Caches",
            "AppData\\Local\\Microsoft\\Windows\\IECompatCache",
            "AppData\\Local\\Microsoft\\Windows\\IECompatUaCache",
            "AppData\\Local\\Microsoft\\Windows\\PRICache",
            "AppData\\Local\\Microsoft\\Windows\\Safety",
            "AppData\\Local\\Microsoft\\Windows\\UPPS",
            "AppData\\Local\\Microsoft\\Windows\\WER"
        };
        
        //Keys to scrub from the default hive for OS version change or store-app reset
        private static readonly string[] Win10UpgradeRsdKeyScrubList = new[]
        {
            "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Appx\\AppxAllUserStore"
        };

        //Files to scrub while processing Win10 User Layers for major OS upgrade
        private static readonly string[] Win10MajorUpgradeUserFileScrubList = new[]
        {
            "AppData\\Local\\iconCache*.db"
        };

        //Directories to replace while processing Win10 User Layers for major OS upgrade
        private static readonly string[] Win10MajorUpgradeUserFileReplaceList = new[]
        {
            "AppData\\Local\\Microsoft\\Windows\\Winx"
        };

        //Keys to scrub while processing Win10 User Layers for major OS upgrade
        private static readonly string[] Win10MajorUpgradeUsrClassKeyScrubList = new[]
        {
            "Local Settings\\MuiCache",
            "Local Settings\\Software\\Microsoft\\Windows\\CurrentVersion\\SyncMgr",
            "Local Settings\\Software\\Microsoft\\Windows\\Shell\\MuiCache"
        };
        
        private static readonly string[] Win10MajorUpgradeRsdKeyScrubList = new []
        {
            @"Code Coverage\Feed\Dog\Food"
        };
        
		private static readonly string[] Win10MajorUpgradeNtuserKeyScrubList = new[]
        {
             @"SOFTWARE\Microsoft\Active Setup"
            ,@"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI\AccessPage"
            ,@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders"
            ,@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Discardable"
            ,@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Modules"
            ,@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\MountPoints2"
            ,@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Package Installation"
            ,@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shutdown"
            ,@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Wallpapers"
            ,@"SOFTWARE\Microsoft\Windows\CurrentVersion\Group Policy"
            ,@"SOFTWARE\Microsoft\Windows\CurrentVersion\Prelaunch"
            ,@"SOFTWARE\Microsoft\Windows\CurrentVersion\Search"
            ,@"SOFTWARE\Microsoft\Windows\CurrentVersion\Security and Maintenance"
            ,@"SOFTWARE\Microsoft\Windows\CurrentVersion\SettingSync\SyncData\Namespace"
            ,@"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Cached"
            ,@"SOFTWARE\Microsoft\Windows\CurrentVersion\UFH"
            ,@"SOFTWARE\Microsoft\Windows\Windows Error Reporting"
            ,@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\BackgroundModel"
            ,@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts"
            ,@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\PrinterPorts"
            ,@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\TileDataModel\ChangeId"
            ,@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\TileDataModel\Migration"
            ,@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows"
            ,@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon"
            ,@"SOFTWARE\Wow6432Node\Microsoft\Active Setup"
            ,@"System"
        };
        
        /// <summary>
        /// Each row pairs a key path relative to the NTUSER hive with one value name to delete.
        /// Keys are never deleted from this list.
        /// </summary>
        private static readonly string[,] Win10MajorUpgradeNtuserKeyValueScrubList = new[,]
        {
            { "control panel\\appearance", "Current" }
            ,{ "control panel\\appearance", "NewCurrent" }
            ,{ "control panel\\appearance", "SchemeLangID" }
            ,{ "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\ContentDeliveryManager", "ContentDeliveryAllowed" }
            ,{ "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer", "AppReadinessLogonComplete" }
            ,{ "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer", "ExplorerStartupTraceRecorded" }
            ,{ "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer", "FirstRunTelemetryComplete" }
            ,{ "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer", "GlobalAssocChangedCounter" }
            ,{ "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer", "LocalKnownFoldersMigrated" }
            ,{ "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer", "SIDUpdatedOnLibraries" }
            ,{ "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer", "SlowContextMenuEntries" }
            ,{ "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer", "TelemetrySalt" }
            ,{ "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer", "UpgradeOrPBRAttempts" }
            ,{ "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer", "UserSignedIn" }
            ,{ "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\LogonStats", "FirstLogonTimeOnCurrentInstallation" }
            ,{ "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Streams\\Desktop", "Upgrade" }
            ,{ "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\ImmersiveShell\\StateStore", "FTACounter" }
            ,{ "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\ImmersiveShell\\StateStore", "ResetCacheCount" }
            ,{ "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", "OneDrive" }
            ,{ "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", "OneDriveSetup" }
        };
        
        private static readonly string[] Win10MajorUpgradeNtuserCopyFromDefaultKeys = new[]
        {
            @"SOFTWARE\Microsoft\Connection Manager"
            ,@"SOFTWARE\Microsoft\IME"
            ,@"SOFTWARE\Microsoft\UEV\Agent"
            ,@"SOFTWARE\Microsoft\Windows\CurrentVersion\ContentDeliveryManager"
            ,@"SOFTWARE\Microsoft\Windows\CurrentVersion\PushNotifications\Applications"
            ,@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce"
            ,@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\TileDataModel\Migration"
        };
        
        /// <summary>
        /// These keys are re-created after the NTUSER scrub. Some of them are also on the scrub
        /// list, so they come back empty.
        /// </summary>
        private static readonly string[] Win10MajorUpgradeNtuserKeyAddList = new[]
        {
             @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\TileDataModel\Migration"
            ,@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\TileDataModel\Migration\HolographicShell"
            ,@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\TileDataModel\Migration\LockScreenPinnedTiles"
            ,@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\TileDataModel\Migration\NotificationsPlatform"
            ,@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\TileDataModel\Migration\StartNonLayoutProperties"
            ,@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\TileDataModel\Migration\StartNonLayoutProperties_AppUsageData"
            ,@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\TileDataModel\Migration\StartNonLayoutProperties_TargetedContentTiles"
            ,@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\TileDataModel\Migration\StartTileGridLayout"
            ,@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\TileDataModel\Migration\TileStore"
            ,@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders"
        };

        private readonly IMachineIdentityService _machineIdentityService;
        private readonly IFileService _fileService;
        private readonly IDeleteTokenService _deleteTokenService;
        private readonly IHiveConnector _hiveConnector;
        private readonly IBackupRegistryRoot _registryRoot;
        private readonly Ralrelia.Guest.Core.Services.Interfaces.IVolumeService _volumeService;
        private readonly IUserLayerMetadataService _userLayerMetadataService;
        private readonly IMoveFilesDatabaseService _moveFilesDatabaseService;
        private readonly ILayerSettingsService _settingsService;
        private readonly IPathService _pathService;
        private readonly INativeMethods _nativeMethods;
        private readonly IUserInfoService _userInfoService;
        private readonly IHashAlgorithmFactory _hashAlgorithmFactory;

        private readonly IAdvancedFileService _advancedFile;

        public Windows10UserLayerPostMountService(IMachineIdentityService machineIdentityService
                                                , IFileService fileService
                                                , IDeleteTokenService deleteTokenService
                                                , IHiveConnector hiveConnector
                                                , IBackupRegistryRoot registryRoot
                                                , Ralrelia.Guest.Core.Services.Interfaces.IVolumeService volumeService
                                                , IUserLayerMetadataService userLayerMetadataService
                                                , IMoveFilesDatabaseService moveFilesDatabaseService
                                                , ILayerSettingsService settingsService
                                                , IPathService pathService
                                                , INativeMethods nativeMethods
                                                , IUserInfoService userInfoService
                                                , IHashAlgorithmFactory hashAlgorithmFactory
                                                , IAdvancedFileService advancedFile)
        {
            _machineIdentityService = machineIdentityService;
            _fileService = fileService;
            _deleteTokenService = deleteTokenService;
            _hiveConnector = hiveConnector;
            _registryRoot = registryRoot;
            _volumeService = volumeService;
            _settingsService = settingsService;
            _userLayerMetadataService = userLayerMetadataService;
            _moveFilesDatabaseService = moveFilesDatabaseService;
            _pathService = pathService;
            _nativeMethods = nativeMethods;
            _userInfoService = userInfoService;
            _hashAlgorithmFactory = hashAlgorithmFactory;
            _advancedFile = advancedFile;
        }

        /// <summary>
        /// parse the build number from the buildLabEx string
        /// </summary>
        /// <param name="buildLabEx"></param>
        /// <exception>Throws GlobalizedErrorException for a bad version format</exception>
        private static long ParseBuildNumber(string buildLabEx)
        {
            try
            {
                // The build number is the text before the first dot, e.g.
                // "17763.1.amd64fre.rs5_release" gives 17763. With no dot, IndexOf returns -1 and
                // Substring throws. A null string or a non-numeric prefix also throws. All of
                // these reach the caller as the globalized invalid-version error, with the inner
                // exception attached.
                return long.Parse(buildLabEx.Substring(0, buildLabEx.IndexOf(".", StringComparison.OrdinalIgnoreCase)));
            }
            catch (Exception ex)
            {
                throw GlobalizedErrorException.Create<InvalidVersionFormatCategory>(
                    ErrorMessageId.UserLayerInvalidVersionFormatMessage, 
                    new InvalidVersionFormatCategory(){VersionString = buildLabEx},
                    ex);
            }
        }

        private void ScrubFiles(string[] scrubList, string rootPath)
        {
            foreach (var scrub in scrubList)
            {
                var currFilePattern = Path.Combine(rootPath, scrub);
                var dirPath = Path.GetDirectoryName(currFilePattern);
                Log.DebugFormat("Scrub check dirPath '{0}'", dirPath);

                // Only the final path segment may hold a wildcard. The directory part is used
                // literally, and when it does not exist the entry is skipped silently. Each file
                // deletion is attempted on its own, and failures are logged rather than thrown.
                if (_fileService.DirectoryExists(dirPath))
                {
                    var searchPattern = Path.GetFileName(currFilePattern);
                    var files = _fileService.DirectoryGetFiles(dirPath, searchPattern, SearchOption.TopDirectoryOnly);

                    foreach (var file in files)
                    {
                        try
                        {
                            Log.InfoFormat("Scrub file '{0}'", file);
                            _fileService.DeleteFile(file);
                        }
                        catch (Exception ex)
                        {
                            Log.ErrorFormat("Exception during ScrubFiles processing for '{0}': {1}", file, ex);
                        }
                    }
                }
            }
        }

        private void ScrubDirectories(string[] scrubList, string rootPath, string[] excludeList = null)
        {
            // Each entry has its trailing backslash removed, is rooted, and is then expanded
            // through GetPathMatches, so a "*" segment such as "Packages\*\AC\TokenBroker" can
            // yield many directories. Each match is scrubbed on its own, and a failure is logged
            // without stopping the rest.
            foreach (var scrub in scrubList.Select(dp => Path.Combine(rootPath, dp.TrimEnd('\\'))).SelectMany(p => _pathService.GetPathMatches(p)))
            {
                bool excluded = false;
                if (!excludeList.IsNullOrEmpty())
                {
                    foreach (var excl in excludeList.Select(dp => Path.Combine(rootPath, dp.TrimEnd('\\'))))
                    {
                        // An exclusion is a case-insensitive prefix test on the full path. Any
                        // match whose path begins with an excluded path is skipped, including
                        // subdirectories of that path.
                        if (scrub.IndexOf(excl, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            excluded = true;
                            break;
                        }
                    }
                }

                if (!excluded)
                {
                    try
                    {
                        Log.DebugFormat("Scrub check {0}", scrub);

                        if (_fileService.DirectoryExists(scrub))
                        {
                            Log.InfoFormat("Scrub dir {0}", scrub);
                            _fileService.DeleteDirectory(scrub, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.ErrorFormat("Exception during ScrubDirectories processing for {0}: {1}", scrub, ex);
                    }
                }
            }
        }

        private void ScrubDelTokens(string[] scrubList, string rootPath)
        {
            foreach (var scrub in scrubList)
            {
                var currDirPattern = Path.Combine(rootPath, scrub);
                // Path.GetDirectoryName(path) may misfire when the currDirPattern ends in '\\',
                // because it'll remove it assuming the last segment is a file-name,
                // and then it'll treat the previous segment as a file-name, too.
                //
                // i.e.: "C:\foo\" --> "C:", rather than "C:\foo"
                //
                // Let's assume, the scrub-lists contain only directory paths.
                var dirPath = currDirPattern;

                if (_deleteTokenService.DeleteTokensExist(dirPath))
                {
                    // All delete-tokens under the directory are removed recursively with the "*"
                    // filter. The second existence check only logs leftovers; it does not retry
                    // and does not fail the logon.
                    long removedCount = _deleteTokenService.RemoveDeleteTokens(dirPath, "*", true);
                    Log.InfoFormat("Removed {0} delete-tokens from {1}", removedCount, dirPath);

                    if (_deleteTokenService.DeleteTokensExist(dirPath))
                    {
                        Log.WarnFormat("Failed to remove all delete-tokens from {0}", dirPath);
                    }
                }
            }
        }

        private void ScrubDelTokenFiles(string[] scrubList, string rootPath)
        {
            foreach (var scrub in scrubList)
            {
                var currFilePattern = Path.Combine(rootPath, scrub);
                var dirPath = Path.GetDirectoryName(currFilePattern);
                Log.DebugFormat("ScrubDelTokenFile check dirPath '{0}'", dirPath);

                if (_fileService.DirectoryExists(dirPath))
                {
                    var searchPattern = Path.GetFileName(currFilePattern);
                    var files = _fileService.DirectoryInfoGetFilesAndDirectories(dirPath, searchPattern);

                    foreach (var file in files)
                    {
                        try
                        {
                            // A delete-token file is recognized by its last-access timestamp, not
                            // by its name or content. Only entries carrying that marker time are
                            // deleted, and other matching entries are left alone.
                            if (_deleteTokenService.TimeIsDeleteToken(file.LastAccessTime))
                            {
                                Log.InfoFormat("ScrubDelTokenFiles '{0}'", file.FullName);
                                _fileService.DeleteFile(file.FullName);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.ErrorFormat("Exception during ScrubDelTokenFiles processing for '{0}': {1}", file.FullName, ex);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Backfill directory named trees preserving existing directories and files
        /// </summary>
        /// <param name="dirList">Directory names to backfill, relative to source/target-root paths</param>
        /// <param name="sourceRoot">Source root filesystem path to backfill from</param>
        /// <param name="targetRoot">Target root filesystem path to backfill to</param>
        private void BackfillULayerDirectories(string[] dirList, string sourceRoot, string targetRoot)
        {
            foreach (var backfillDir in dirList)
            {
                // Appending "\" and then calling GetDirectoryName normalizes the path whether or
                // not the entry already ends in a slash. For example,
                // "Root\AppData\Local\Microsoft\Windows\Winx" and "...\Winx\" both give
                // "...\Winx".
                var srcDir = Path.GetDirectoryName(Path.Combine(sourceRoot, backfillDir + "\\"));

                if (_fileService.DirectoryExists(srcDir))
                {
                    var dstDir = Path.GetDirectoryName(Path.Combine(targetRoot, backfillDir + "\\"));
                    Log.InfoFormat("Backfilling '{0}'", dstDir);
                    // Backfill copies only what is missing at the target, so files the user
                    // already has in that tree are preserved.
                    long backfillCount = _fileService.BackfillDirectory(srcDir, dstDir, true);
                    Log.InfoFormat("...Backfilled {0} files and directories", backfillCount);
                }
            }
        }

        //Determine whether the key path exists off the local-machine registry-root
        private bool KeyExists(string keyPath)
        {
            bool result = false;

            // OpenSubKey yields null for an absent key. The using statement tolerates the null
            // handle, which the code relies on here.
            using (IRegKey rKey = _registryRoot.LocalMachine.OpenSubKey(keyPath, RegistryKeyPermissionCheck.Default))
                result = rKey != null;

            return result;
        }

        //Scrub key through delete. Key trees are not restorable through the registry-root
        private void ScrubKey(string keyName)
        {
            if (KeyExists(keyName))
            {
                Log.InfoFormat("Scrub key '{0}'", keyName);

                try
                {
                    // With the second argument false, an absent key does not throw. A key removed
                    // between the existence check and this call is therefore harmless.
                    _registryRoot.LocalMachine.DeleteSubKeyTree(keyName, false);
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("Exception during DeleteSubKeyTree for '{0}': {1}", keyName, ex);
                }
            }
            else
            {
                Log.DebugFormat("Scrub key not found '{0}'", keyName);
            }
        }

        //Determine whether the value-name exists on the registry key-handle
        private bool KeyValueExists(IRegKey keyHandle, string valueName)
        {
            // A value that exists but holds null is indistinguishable from a missing value here.
            // Both count as not existing.
            return keyHandle.GetValue(valueName) != null;
        }

        private string GetHash(string input)
        {
            // Convert input string to stream of bytes rather than char.
            using (MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(input)))
            {
                // The algorithm comes from the factory, and the scope disposes it after one use.
                // The digest is written as lowercase hex, two characters per byte; a 32-byte
                // digest becomes 64 characters. Stored and recomputed hashes are compared as plain
                // strings, so the format must stay stable.
                using (var alg = _hashAlgorithmFactory.ScopeResultOf(x => x.Create()))
                {
                    // Return as a lowercase hex string
                    return alg.Value.ComputeHash(stream).Aggregate(new StringBuilder(), (sb, b) => sb.AppendFormat("{0:x2}", b)).ToString();
                }
            }
        }

        private string CalculateAppxHash()
        {
            // For each pattern, only the match that sorts highest by ordinal comparison is kept.
            // Patterns with no match are dropped, and the rest are joined with "\n". For example,
            // two matching packages give a two-line string, which is then hashed as one unit.
            var currAppxPath = Win10AppxHashablePatternList
                .Select(p => _fileService.GetDirectories(Path.Combine(PathRoot,Path.GetDirectoryName(p)),Path.GetFileName(p),SearchOption.TopDirectoryOnly)
                    .OrderByDescending(d => d, StringComparer.Ordinal)
                    .FirstOrDefault())
                .Where(p => p != null)
                .ToStringWithSeparator("\n");
           
            Log.InfoFormat("Found latest Appx paths\n{0}", currAppxPath);

            // When no pattern matches, the hash is the empty string, not null. A layer whose
            // metadata has no stored hash (null) therefore still differs from it and takes the
            // Appx-hash reset once.
            var appxHash = currAppxPath.Length > 0 ? GetHash(currAppxPath) : "";

            Log.InfoFormat("CalculateAppxHash returning hash '{0}'", appxHash);
            return appxHash;
        }

        /// <summary>
        /// Processes the actual clean-up when the image may have transitioned from one version of the image to a newer version ("Major Upgrade")
        /// </summary>
        /// <param name="volumePath">Path to the already requested and ready to use Sfd-Volume.</param>
        /// <param name="context">Holds the identity of a user being logged in.</param>
        /// <param name="newUserLayerCreated">If true, then the user-layer was created just recently.</param>
        /// <param name="repairRequested">If true, then the repair of the user layer was requested.</param>
        public void ProcessUserLayer(string volumePath, IRequestContext context,
            bool newUserLayerCreated = false, bool repairRequested = false)
        {
            // This folder is deleted and re-created empty before each mount, so leftovers from an
            // earlier run never stay mounted over.
            const string uepMountFolderPath = @"C:\Program Files\Ralrelia\Etc\uep_mount\";

            bool ntuserLoaded = false;
            bool defaultLoaded = false;
            bool userLoaded = false;
            string uploadMountPath = null;

            #region Format, version, and OS detection
            UserLayerMetadata userLayerMetadata = _userLayerMetadataService.Get(volumePath);

            string currOsVer = userLayerMetadata?.OsVersion;
            string currFormat = userLayerMetadata?.FormatVersion;
            bool? currResetStoreApps = userLayerMetadata?.ResetStoreApps;
            string prevUplPerInstallId = userLayerMetadata?.UplPerInstallId;
            string currUplPerInstallId = _settingsService.UplPerInstallId;

            //New userlayer image - process Windows-version and UPL-per-install-ID change check.
            //A newly deployed desktop wouldn't need these user-layer processings: first-connect
            //would be the natural and expected start of active usage.
            //A new user-layer with a different deployment is a migration or a publish/deploy change,
            //and so, these user-layer processings are needed at session-login in those cases.
            bool uplPerInstallChanged = !newUserLayerCreated && (prevUplPerInstallId != currUplPerInstallId);
            
            string currentAppxHash = userLayerMetadata?.AppxHash;
            // The hash is taken from the live C:\ tree, not from the mounted layer, so it reflects
            // the apps installed in the current image. The value is computed before the mount, so
            // a failure here happens with nothing mounted.
            string currAppxHash = CalculateAppxHash();

            string currWinVersion = _machineIdentityService.WindowsVersion;
            // This is an exact, case-sensitive comparison of the full version strings. A servicing
            // change that keeps the build number but alters the string is still a version change,
            // even though it is not a build-number change.
            bool majorUpgradeDetectedByVersionChange = (currOsVer != currWinVersion);
            // A layer with no recorded OS version always counts as a build change. The null check
            // short-circuits, so ParseBuildNumber never runs on a null string.
            bool majorUpgradeDetectedByBuildNumberChange = (currOsVer == null)
                || (ParseBuildNumber(currWinVersion) != ParseBuildNumber(currOsVer));

            // Ideally a user would not be able to log back into a pooled desktop with a user layer for a newer version of the OS.

            // v1703 and v1709 share the build number, which means the build number cannot be used to determine the version
            // instead, the version string itself has to be checked

            IWindowsId windowsId = context.User;

            bool manualCleanupRequested = GetManualCleanupFlag(context);

            // Build number of 16299 is 1709 release
            long firstSR1709BuildNumber;
            // Parsing a constant always succeeds. The result is 16299, which is the build number
            // compared against throughout.
            long.TryParse("16299", out firstSR1709BuildNumber);

            // This check sits before the try block, so the exception leaves before anything is
            // mounted or loaded. The finally block does not run, and the layer metadata stays
            // untouched.
            if (currOsVer != null
                && ParseBuildNumber(currWinVersion) < ParseBuildNumber(currOsVer))
            {
                // Fail and log user-layer version downgrade detected. 
                // Downgrades are not supported but should hopefully not be likely. 
                // This can only happen if a desktop is transitioned from a later User-layer to an earlier one.
                // The only way this happens is if a user logs back into a desktop that was recently 
                // upgraded to a later version of Win 10 building off a user-layer that was built 
                // for an earlier version. This would most likely happen if the user-layer was upgraded before 
                // the desktop while that user was still logged into the desktop (any scenario where the user 
                // was logged out is covered by the normal upgrade process as we wipe away the existing user-layer 
                // and start it fresh) or if the user-layer is rolled back with Xplorer
                throw GlobalizedErrorException.Create<UserLayerErrorCategory>(
                    ErrorMessageId.UserLayerOsDowngradeDefaultMessage,
                    new UserLayerErrorCategory()
                    {
                        MessageResourceId = "ULayerUserLayerOsDowngradeDefaultMessage",
                    }
                );
            }

            string currFormatTrimmed = "0";
            // A blank format version is treated as format 0.
            if (!currFormat.IsNullOrEmpty())
            {
                currFormatTrimmed = currFormat;
            }

            const string currFormat1 = "1";

            // Any stored format other than "1" counts as a migration, including the "0" given to
            // blank metadata. A future value such as "2" would also count and would be rewritten
            // to "1" at the end.
            bool didFormatMigration = currFormatTrimmed != currFormat1;
            
            #endregion

            try
            {
                Log.InfoFormat("Mounting {0} ulayer {1} at {2}, format version {3}",
                    newUserLayerCreated ? "New" : "Existing", volumePath, uepMountFolderPath, currFormatTrimmed);

                if (_fileService.DirectoryExists(uepMountFolderPath))
                {
                    _fileService.DeleteDirectory(uepMountFolderPath, true);
                }

                _fileService.CreateDirectory(uepMountFolderPath);
                uploadMountPath = _volumeService.Mount(volumePath, uepMountFolderPath);

                #region Register user and default hive into registry

                // The profile directory is looked up by canonical name first, and by plain name as
                // a fallback. The fallback is used even when it does not exist either; the hive
                // file checks below then simply find nothing.
                string userHomeRoot = Path.Combine(uploadMountPath, "Users", WindowsIdExtensions.CanonicalName(windowsId) + @"\");
                if (!_fileService.DirectoryExists(userHomeRoot))
                {
                    // Also check "old style" name without AzureAD/domain information
                    userHomeRoot = Path.Combine(uploadMountPath, "Users", windowsId.Name + @"\");
                }
                var userClass1FilePath = Path.Combine(userHomeRoot, @"AppData\Local\Microsoft\Windows\UsrClass.dat");
                var defaultUepTemplateFilePath = Path.Combine(uploadMountPath, @"Program Files\Ralrelia\Etc\PUEPTemplate.hive");
                var userFilePath = Path.Combine(userHomeRoot, "NTUSER.DAT");

                //Scrubbing and reset operations look for the hive-on-disk files for availability
                //and load the hives into the registry.

                //scrubbing and settings

                if (_fileService.FileExistsAndCanRead(userClass1FilePath))
                {
                    // The three hives are mounted under fixed names below LocalMachine. Two
                    // sessions processed at the same time would clash on these names.
                    _hiveConnector.LoadHive(userClass1FilePath, "UsrClass_Temp", RegistryHive.LocalMachine);
                    userLoaded = true;
                }

                //settings

                if (_fileService.FileExistsAndCanRead(defaultUepTemplateFilePath))
                {
                    _hiveConnector.LoadHive(defaultUepTemplateFilePath, "Rsd_Temp", RegistryHive.LocalMachine);
                    defaultLoaded = true;
                }

                //scrubbing, settings, and reset

                if (_fileService.FileExistsAndCanRead(userFilePath))
                {
                    _hiveConnector.LoadHive(userFilePath, "Ntuser_Temp", RegistryHive.LocalMachine);
                    ntuserLoaded = true;
                }
                #endregion
                
                // When processing user-layer files & directories, there is no way to tell which state they might be in
                // So trying to figure that out and only process as needed is very involved and risky.
                // Our decision is to do processing based on the triggers list (versioning, image publishes, and task triggers from startup) for
                // highest performance. Image provisioning publish validation will validate with a fresh clone of the UPL that
                // the things we are cleaning up are properly cleaned up so there is no other reason for this additional check.
                // Otherwise there is a checkbox in the publish wizard that can be checked in case of unexpected issues that will
                // run this processing on every logon.
                // You can also manually trigger this for an existing pool from Horizon with a post-publish task.

                #region different scrubbing if necessary

                ScrubDirectories(Win10SearchIndexerDirScrubList, PathRoot);

                // Reset triggers are checked in priority order: group-policy reason, manual
                // per-user flag, build-number change, Appx hash change. Only the first one that
                // fires is recorded in resetReason.
                bool doReset = false;
                string resetReason = "no particular reason";
                string currResetRequested = _settingsService.ResetUserLayerStoreAppsReason;
                // A policy reason fires only when it differs from the reason stored as done on
                // this layer, or when no reason was stored yet. Reusing the same reason text never
                // triggers a second reset.
                if (!currResetRequested.IsNullOrEmpty())
                {
                    //see if there is something new triggering another reset than what was done last time to this UserLayer
                    var currResetDone = userLayerMetadata?.ResetUserLayerStoreAppsReasonDone;
                    if (currResetDone.IsNullOrEmpty() || (currResetRequested != currResetDone))
                    {
                        Log.InfoFormat("Processing GPO for store-app reset reason '{0}'", currResetRequested);
                        doReset = true;
                        resetReason = currResetRequested;
                    }
                }

                // Newly created layers skip the manual, upgrade and hash triggers. A policy reason
                // can still set doReset for them, but every reset step below also requires an
                // existing layer.
                if (!newUserLayerCreated)
                {
                    if ((!doReset) && (currResetStoreApps ?? false))
                    {
                        Log.InfoFormat("Processing manually requested store-app reset for this user");
                        resetReason = "manually requested reset";
                        doReset = true;
                    }

                    if ((!doReset) && (majorUpgradeDetectedByBuildNumberChange))
                    {
                        Log.InfoFormat("Processing store-app reset for major OS upgrade");
                        resetReason = "major OS upgrade";
                        doReset = true;
                    }

                    // This is the lowest-priority trigger. When an earlier trigger already chose a
                    // reset, the hash change is only logged, and resetReason keeps the earlier
                    // reason.
                    if ((currentAppxHash != currAppxHash))
                    {
                        if (doReset)
                        {
                            Log.InfoFormat("Appx hash has changed from '{0}' to '{1}'", currentAppxHash, currAppxHash);
                        }
                        else
                        {
                            {
                                Log.InfoFormat("Processing store-app reset for Appx hash change '{0}' -> '{1}'", currentAppxHash, currAppxHash);
                                resetReason = "Appx hash change";
                                doReset = true;
                            }
                        }
                    }
                }
                
                // Process the move database only when either (a) detected an OS or layer format migration, or (b) never done before.
                // There is no need to process the move database when a manual cleanup is requested (instead, just delete the UserState.
                // vhdx and UserStateTemplate.vhdx files).
                if ((userLayerMetadata?.MoveDbWasProcessed != true)
                    || majorUpgradeDetectedByVersionChange
                    || doReset
                    || didFormatMigration
                    || uplPerInstallChanged
                    || manualCleanupRequested
                    || repairRequested)
                {

                    if (!newUserLayerCreated)
                    {
                        var reasons = new List<string>();
                        if (majorUpgradeDetectedByVersionChange)
                        {
                            reasons.Add("OS version changed");
                        }
                        if (doReset)
                        {
                            reasons.Add(resetReason);
                        }
                        if (didFormatMigration)
                        {
                            reasons.Add("Format Changed");
                        }
                        if (uplPerInstallChanged)
                        {
                            reasons.Add("UPL Product Id Changed");
                        }
                        if (manualCleanupRequested)
                        {
                            reasons.Add("Manual process triggered");
                        }
                        if (repairRequested)
                        {
                            reasons.Add("User Layer repair requested");
                        }

                        Log.InfoFormat("Moved file database requires processing. Reason(s): {0}", reasons.ToStringWithSeparator());
                        // This runs only for existing layers. A new layer that reaches this block
                        // only logs, and the metadata update later marks its move database as
                        // processed anyway.
                        _moveFilesDatabaseService.ProcessMoveFilesDatabase(uploadMountPath, 0x169000000);
                    }
                    else if (manualCleanupRequested)
                    {
                        Log.Warn("Manual processing flag was detected for a new user layer. Nothing to do.");
                    }
                }

                //Resetting store apps begins with a series of scrubbing operations to remove track of the
                //existing store apps before the platform intervenes to process the apps anew.

                if ((newUserLayerCreated != true) && defaultLoaded && doReset)
                {
                    // These reset scrubs need the default template hive to be loaded. When
                    // PUEPTemplate.hive is missing or unreadable, no store-app reset happens at
                    // all, even though doReset is true. The directory scrub works on the mounted
                    // layer, and the file scrub works on the user profile.
                    ScrubDirectories(Win10ResetStoreAppsDirScrubList, uploadMountPath);
                    ScrubFiles(Win10ResetStoreAppsFileScrubList, userHomeRoot);

                    foreach (string rsdKeyScrub in Win10ResetStoreAppsRsdKeyScrubList)
                    {
                        // Keys inside the loaded template live under an extra "Registry\Machine"
                        // level below the Rsd_Temp mount point, unlike UsrClass_Temp and
                        // Ntuser_Temp.
                        ScrubKey(@"Rsd_Temp\Registry\Machine\" + rsdKeyScrub);
                    }

                    //minimal AppReadiness state for Win10 (RS1, RS2, RS3)

                    var appReadinessKeyPath = @"Rsd_Temp\Registry\Machine\SOFTWARE\Microsoft\Windows\CurrentVersion\AppReadiness\" + windowsId.Sid;
                    // CreateSubKey creates the per-SID key if it is absent, and opens it
                    // otherwise. The first-logon marker is set to 1 and the logon count to 0.
                    // UserState is removed without throwing when it is absent.
                    using (IRegKey appReadinessKey = _registryRoot.LocalMachine.CreateSubKey(appReadinessKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
                    {
                        Log.InfoFormat("Resetting AppReadiness state at {0}", appReadinessKeyPath);

                        appReadinessKey.SetValue("ART:UserFirstLogon", 1u, RegistryValueKind.DWord);
                        appReadinessKey.SetValue("LogonCount", 0u, RegistryValueKind.DWord);
                        appReadinessKey.DeleteValue("UserState", false);
                    }
                }

                //Certain keys need special attention for the Win10 Anniversary Edition release before the general RS1 processing

                if (userLoaded && (ParseBuildNumber(currWinVersion) <= firstSR1709BuildNumber))
                {
                    // The comparison is less-than-or-equal, so build 16299 itself still gets this
                    // extra UsrClass scrub, along with all earlier builds.
                    Log.InfoFormat("Extra scrub of UsrClass hive for early release");

                    foreach (string earlyKeyScrub in Win10UsrClassAnniversaryEditionKeyScrubList)
                    {
                        ScrubKey(@"UsrClass_Temp\" + earlyKeyScrub);
                    }
                }
                // if we are scrubbing AAD, that means there is an AAD user profile on this machine
                // that means there is an NTUSER.DAT from the AAD user profile that we can reset the store state from
                if (ntuserLoaded)
                {
                    const string ntPath = @"Ntuser_Temp\SOFTWARE\Microsoft\Windows\CurrentVersion\ImmersiveShell\StateStore";
                    // ResetCache is set to 1 only when the StateStore key already exists. On the
                    // upgrade path below, this value is later overwritten with 3 through
                    // CreateSubKey.
                    using (IRegKey stateStoreKey = _registryRoot.LocalMachine.OpenSubKey(ntPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
                    {
                        if (stateStoreKey != null)
                        {
                            Log.InfoFormat("Adding ResetCache value to {0}", ntPath);
                            stateStoreKey.SetValue("ResetCache", 1u, RegistryValueKind.DWord);
                        }
                    }

                    //scrub out AAD IDs with global setting so we ignore them when processing User Layers
                    if (_settingsService.BasicAADScrubEnabled)
                    {
                        // The NTUSER key scrub for AAD needs both the loaded NTUSER hive and the
                        // basic setting. The directory scrub below needs only the setting.
                        foreach (string aadScrub in Win10AzureActiveDirectoryNtuserKeyScrubList)
                        {
                            ScrubKey(@"Ntuser_Temp\" + aadScrub);
                        }
                    }
                }

                //scrub out AAD token data so we are more likely to properly reset Store Apps
                if (_settingsService.BasicAADScrubEnabled)
                {
                    // we get odd token errors in the profile dir....this scrub might help
                    ScrubDirectories(Win10AzureActiveDirectoryDirScrubList, userHomeRoot, Win10OptionalAzureActiveDirectoryDirScrubList);

                    // The extended scrub is reachable only when the basic scrub is also enabled.
                    // During the basic pass, the optional directories are passed as exclusions, so
                    // they are deleted only here.
                    if (_settingsService.ExtendedAADScrubEnabled)
                    {
                        ScrubDirectories(Win10OptionalAzureActiveDirectoryDirScrubList, userHomeRoot);
                    }
                }


                //Delete-tokens are generated by redirection when deleting files in the underlying image file system. 
                //Delete-tokens for AADwere scrubbed as one step in the Reset
                // Processing AAD above this
                //Delete tokens are scrubbed as another step for logon before entering reset or upgrade.
                //The order of scrub intervention is important. Deleting token will error if the target path does not exist.
                //The order may vary with the given scrub-list and that's why tokens are scrubbed separately for each
                //phase (Logon / AAD reset / Upgrade), relying on the fact the OS creates the sub-paths before the token-files. 

                if (!newUserLayerCreated)
                {
                    // Delete-token files are cleared before the reset and upgrade scrubs, as the
                    // order notes above require. New layers skip this step.
                    ScrubDelTokenFiles(Win10LogonDelTokenFileScrubList, uploadMountPath);
                }

                //Win10 Anniversary Edition release is treated like it was a "major" upgrade although the release is a servicing update.
                //The reason is that it moves many of the scrub items from UsrClass hive to the NTUSER hive, and the processing remains consistent for both releases.
                //Support for this persists to handle Early Release builds.

                if ((majorUpgradeDetectedByVersionChange || doReset || didFormatMigration || uplPerInstallChanged) && !newUserLayerCreated)
                {
                    if (majorUpgradeDetectedByVersionChange)
                    {
                        //User layer version change
                        var currOsVerString = currOsVer.IsNullOrEmpty() ? "??" : currOsVer;
                        Log.InfoFormat("Windows version changing from {0} to {1}", currOsVerString, currWinVersion);
                        EventLog.InfoFormat("User layer Windows version change for user {0}. Change from {1} to {2}", windowsId.Name, currOsVerString, currWinVersion);
                        
                    }

                    if (didFormatMigration)
                    {
                        //User layer version change
                        Log.InfoFormat("ULayer format changing from {0} to {1}", currFormatTrimmed, currFormat1);
                        EventLog.InfoFormat("User layer format version change for user {0}. Change from {1} to {2}", windowsId.Name, currFormatTrimmed, currFormat1);
                    }

                    if (doReset)
                    {
                        //User initiated scrubs
                        EventLog.InfoFormat("Performing User layer store-app reset for user {0}, reason '{1}'", windowsId.Name, resetReason);
                    }

                    if (uplPerInstallChanged)
                    {
                        //Image upgrade or migration to another image
                        Log.InfoFormat("User Personalization Layer reinstalled. Per-install ID changing from {0} to {1}", prevUplPerInstallId, currUplPerInstallId);
                        EventLog.InfoFormat("User Personalization Layer reinstalled. Per-install ID changing for user {0}. Change from {1} to {2}", windowsId.Name, prevUplPerInstallId, currUplPerInstallId);
                    }

                    // Delete-tokens under WindowsApps are removed first, before any directory or
                    // file scrub of the mounted layer. The token deletion needs the target paths
                    // to exist.
                    ScrubDelTokens(Win10UpgradeDelTokenScrubList, uploadMountPath);
                    ScrubDirectories(Win10UpgradeDirScrubList, uploadMountPath);
                    ScrubFiles(Win10UpgradeFileScrubList, uploadMountPath);
                    ScrubFiles(Win10UpgradeFileScrubAllList, uploadMountPath);
                    // The StateRepository-Deployment files are removed both from the mounted layer
                    // and from the live C:\ root.
                    ScrubFiles(Win10UpgradeFileScrubAllList, PathRoot);

                    // AppxAllUserStore is removed only for a version change or a reset. A format
                    // change or a per-install ID change alone leaves it in place.
                    if (defaultLoaded && (majorUpgradeDetectedByVersionChange || doReset)) //additional processing for store-apps
                    {
                        foreach (string upgradeScrub in Win10UpgradeRsdKeyScrubList)
                        {
                            ScrubKey(@"Rsd_Temp\Registry\Machine\" + upgradeScrub);
                        }
                    }

                    //Processing major version upgrade is similar to on-the-wire replacement of a new image in 
                    //a user-layered system. The cleanup extent is profound based on the fact the image may contain a
                    //newer collection of the system pieces that wouldn't play well with the older UserData.
                    //Because the upgrade is unchartered territory, the unsupported upgrade strategies would need
                    //to be traversed upon experimentation instead of a general approach to the unsupported upgrade itself
                    //and hence the extra care in the processing below.
                    
                    if (majorUpgradeDetectedByBuildNumberChange || doReset || didFormatMigration || uplPerInstallChanged)
                    {
                        // This block keys on a build-number change, not on a version-string
                        // change. A version change with the same build number gets only the
                        // lighter scrubs above.
                        Log.InfoFormat("Major transition requires additional scrubbing...");

                        //upgrading from FCU or earlier builds require more aggressive appx cleanup
                        if (doReset || 
                            //For Windows 10: upgrading/migrading a UserLayer which is already built on a Creators or later build to another Creators or later build requires only partial cleanup
                            (userLayerMetadata?.OsVersion != null && ParseBuildNumber(userLayerMetadata.OsVersion) < firstSR1709BuildNumber && ParseBuildNumber(currWinVersion) >= firstSR1709BuildNumber))
                        {
                            // The machine StateRepository files are removed on every reset.
                            // Without a reset, they are removed only when moving from a build
                            // below 16299 to 16299 or later, e.g. 15063 to 17134; 16299 to 17763
                            // keeps them.
                            ScrubFiles(Win10MajorUpgradeToCreatorsFileScrubList, uploadMountPath);
                        }

                        //scrub some junk in the user profile
                        ScrubDirectories(Win10MajorUpgradeUserDirScrubList, userHomeRoot);
                        ScrubFiles(Win10MajorUpgradeUserFileScrubList, userHomeRoot);

                        //copy prototype directories from Default in theory
                        string userDefaultDir = Path.Combine(PathRoot,@"Users\Default\");
                        // The Winx tree is filled in from the live default profile at
                        // C:\Users\Default, not from the mounted layer.
                        BackfillULayerDirectories(Win10MajorUpgradeUserFileReplaceList, userDefaultDir, userHomeRoot);

                        if (userLoaded)
                        {
                            foreach (string upgradeScrub in Win10MajorUpgradeUsrClassKeyScrubList)
                            {
                                ScrubKey(@"UsrClass_Temp\" + upgradeScrub);
                            }
                        }

                        if (defaultLoaded)
                        {
                            foreach (string upgradeScrub in Win10MajorUpgradeRsdKeyScrubList)
                            {
                                ScrubKey(@"Rsd_Temp\Registry\Machine\" + upgradeScrub);
                            }
                        }

                        if (ntuserLoaded)
                        {
                            foreach (string upgradeScrub in Win10MajorUpgradeNtuserKeyScrubList)
                            {
                                ScrubKey(@"Ntuser_Temp\" + upgradeScrub);
                            }

                            // GetUpperBound(0) is the last row index, so the bound is inclusive.
                            // With 20 rows, uIdx runs 0 through 19. Column 0 holds the key path
                            // and column 1 the value name.
                            for (int uIdx = 0; uIdx <= Win10MajorUpgradeNtuserKeyValueScrubList.GetUpperBound(0); uIdx++)
                            {
                                string keyPath = @"Ntuser_Temp\" + Win10MajorUpgradeNtuserKeyValueScrubList[uIdx, 0];
                                string valueName = Win10MajorUpgradeNtuserKeyValueScrubList[uIdx, 1];

                                using (IRegKey regKey = _registryRoot.LocalMachine.OpenSubKey(keyPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
                                {
                                    if (regKey != null)
                                    {
                                        //When the value has been scrubbed already, the OpenSubKey/DeleteValue call its path to file-read
                                        //and to some write-operation which may cause STATUS_FILE_LOCK_CONFLICT to the caller as a consequence.
                                        if (KeyValueExists(regKey, valueName))
                                        {
                                            Log.InfoFormat("Scrub value '{0}\\{1}'", keyPath, valueName);

                                            // With false, DeleteValue does not throw for a missing
                                            // value. Re-reading the value afterwards is the only
                                            // check that the delete took effect.
                                            regKey.DeleteValue(valueName, false);

                                            if (KeyValueExists(regKey, valueName))
                                            {
                                                Log.ErrorFormat("Failed to scrub value '{0}\\{1}'", keyPath, valueName);
                                            }
                                        }
                                    }
                                }
                            }

                            // This runs after the key scrub. Keys such as "Shell Folders" and
                            // "TileDataModel\Migration" are deleted first and then re-created
                            // empty, so swapping these loops would leave them absent.
                            foreach (string keyPath in Win10MajorUpgradeNtuserKeyAddList)
                            {
                                string regKeyPath = @"Ntuser_Temp\" + keyPath;

                                using (IRegKey regKey = _registryRoot.LocalMachine.CreateSubKey(regKeyPath, RegistryKeyPermissionCheck.Default))
                                {
                                    if (regKey != null)
                                    {
                                        Log.InfoFormat("Added key '{0}'", regKeyPath);
                                    }
                                    else
                                    {
                                        Log.ErrorFormat("Failed to add key '{0}'", regKeyPath);
                                    }
                                }
                            }

                            {
                                string migrationPath = @"Ntuser_Temp\SOFTWARE\Microsoft\Windows\CurrentVersion\CuratedTileCollections\Migration";

                                using (IRegKey regKey = _registryRoot.LocalMachine.CreateSubKey(migrationPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
                                {
                                    Log.InfoFormat("Adding values to {0}", migrationPath);

                                    // MigrationPending is always set. The Previous* values are
                                    // written only when the default template hive was loaded.
                                    regKey.SetValue("MigrationPending", 1u, RegistryValueKind.DWord);

                                    if (defaultLoaded)
                                    {
                                        var buildNumPath = @"Rsd_Temp\Registry\Machine\Software\Microsoft\Windows NT\CurrentVersion";

                                        using (IRegKey verKey = _registryRoot.LocalMachine.OpenSubKey(buildNumPath, RegistryKeyPermissionCheck.Default))
                                        {
                                            // These defaults are used only when the template's
                                            // CurrentVersion key is absent. Individual missing
                                            // values fall back to the same defaults through the
                                            // GetValue default argument.
                                            string buildNumber = "14393"; //PrevWin10 <= RS1 RTM
                                            string windowsVersion = "6.3";
                                            uint majorNumber = 10;
                                            uint minorNumber = 0;

                                            if (verKey != null)
                                            {
                                                buildNumber = verKey.GetValue("CurrentBuildNumber", buildNumber).ToString();
                                                windowsVersion = verKey.GetValue("CurrentVersion", windowsVersion).ToString();
                                                //DWord values may read as non-uint, use defaults as necessary
                                                majorNumber = Convert.ToUInt32(verKey.GetValue("CurrentMajorVersionNumber", majorNumber));
                                                minorNumber = Convert.ToUInt32(verKey.GetValue("CurrentMinorVersionNumber", minorNumber));
                                            }

                                            Log.InfoFormat("Migrating from '{0}|{1}.{2}|{3}'", buildNumber, majorNumber, minorNumber, windowsVersion);
                                            regKey.SetValue("PreviousBuildNumber", buildNumber, RegistryValueKind.String);
                                            regKey.SetValue("PreviousMajorVersionNumber", majorNumber, RegistryValueKind.DWord);
                                            regKey.SetValue("PreviousMinorVersionNumber", minorNumber, RegistryValueKind.DWord);
                                            regKey.SetValue("PreviousVersion", windowsVersion, RegistryValueKind.String);
                                        }
                                    }
                                }

                                //force re-evaluation of tiles
                                migrationPath = @"Ntuser_Temp\SOFTWARE\Microsoft\Windows\CurrentVersion\ImmersiveShell\StateStore";
                                using (IRegKey regKey = _registryRoot.LocalMachine.CreateSubKey(migrationPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
                                {
                                    Log.InfoFormat("Adding values to {0}", migrationPath);

                                    // The value 3 replaces any ResetCache value set earlier in
                                    // this run. CreateSubKey makes sure the key exists before the
                                    // write.
                                    regKey.SetValue("ResetCache", 3u, RegistryValueKind.DWord);
                                }

                                //hint for sync processing of new store apps
                                migrationPath = @"Ntuser_Temp\SOFTWARE\Microsoft\Windows\CurrentVersion\SettingSync";
                                using (IRegKey regKey = _registryRoot.LocalMachine.CreateSubKey(migrationPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
                                {
                                    Log.InfoFormat("Adding values to {0}", migrationPath);

                                    regKey.SetValue("UpgradedProfile", 1u, RegistryValueKind.DWord);
                                }

                            }
                        }
                    }
                }
                else
                {
                    Log.InfoFormat("Windows version is {0}", currWinVersion);
                }
                #endregion Different scrubbing

                // Save current OS and version, reset store apps flag state / attempt, format version, and UPL-per-install flag to ulayer for next processing check
                _userLayerMetadataService.Update(volumePath, d =>
                {
                    // The metadata is written only when every step above completed. After an
                    // exception, the old state stays in place, so the same triggers fire again at
                    // the next logon.
                    d.Sid = windowsId.Sid;
                    d.MoveDbWasProcessed = true;
                    d.UplPerInstallId = currUplPerInstallId;
                    d.AppxHash = currAppxHash;
                    d.OsVersion = currWinVersion;
                    // The manual per-user reset flag is cleared after one run, whether or not a
                    // reset actually happened.
                    d.ResetStoreApps = false;
                    // The requested policy reason is stored as done, even when it is empty, so the
                    // same reason does not fire again.
                    d.ResetUserLayerStoreAppsReasonDone = currResetRequested;
                    // The format is always written as "1", so a completed run ends any format
                    // migration.
                    d.FormatVersion = currFormat1;
                });

                EventLog.InfoFormat("User layer format {0} setup for user {1} has completed.", currFormat1, windowsId.Name);

            }
            catch (Exception ex)
            {
                // Errors are logged but not rethrown. The caller sees success unless the mount
                // never produced a path.
                Log.ErrorFormat("Exception during UEP processing for {0}: {1}", uepMountFolderPath, ex);
                EventLog.ErrorFormat("User layer setup encountered exception for user {0} : {1}", windowsId.Name, ex);
            }
            finally
            {
                // Each hive is unloaded only when this run loaded it. The hive files live on the
                // mounted volume, so every unload happens before the unmount.
                if (userLoaded)
                {
                    _hiveConnector.UnloadHive("UsrClass_Temp", RegistryHive.LocalMachine);
                }

                if (defaultLoaded)
                {
                    _hiveConnector.UnloadHive("Rsd_Temp", RegistryHive.LocalMachine);
                }

                if (ntuserLoaded)
                {
                    _hiveConnector.UnloadHive("Ntuser_Temp", RegistryHive.LocalMachine);
                }

                if (!string.IsNullOrEmpty(uploadMountPath))
                {
                    _volumeService.Unmount(uploadMountPath);
                }
                else
                {
                    // Thrown from the finally block when no mount path was obtained. This covers a
                    // failed mount and any exception raised before the mount returned.
                    throw new Exception("Failed to mount user layer volume");
                }

                //the mount directory needs to be deleted by the consumer because the device mount releases only when the object actually releases,
                //which is not within any easily predictable time including repeated invocation (well, releasing the vhd Merges it ALWAYS).
            }
        }

        private bool GetManualCleanupFlag(IRequestContext context)
        {
            var userInfo = _userInfoService.Get(context.User);
            // The flag file is looked up next to the user's UEP file, in the same directory.
            var uepPath = Path.GetDirectoryName(userInfo.UepPath);
            string fileName = Path.Combine(uepPath, ForceProcessMoveDBFile);

            Log.InfoFormat("Checking for manual moved files db process flag: user '{0}', file name '{1}'", context.User.Name, fileName);

            // The file is opened as the user, so the user's access rights decide whether the flag
            // is visible.
            return context.AsUser(() =>
            {
                // FILE_FLAG_DELETE_ON_CLOSE: the flag file is removed once it has been checked
                const FileAttributes deleteOnClose = (FileAttributes)0x04000000;

                // FileMode.Open never creates the file, and the share flags allow other handles,
                // including deleting ones, to stay open while it is checked.
                using (var file = _nativeMethods.CreateFile(fileName,
                    FileAccess.ReadWrite,
                    FileShare.Read | FileShare.Write | FileShare.Delete,
                    IntPtr.Zero,
                    FileMode.Open,
                    FileAttributes.Normal | deleteOnClose,
                    IntPtr.Zero))
                {
                    // A valid handle means the flag file exists. Because it was opened with
                    // delete-on-close, it disappears when the handle is disposed, so each flag
                    // file triggers cleanup once.
                    if (!file.IsInvalid)
                    {
                        return true;
                    }

                    var lastError = _nativeMethods.GetLastWin32Error();
                    // A missing file (error 2) is the normal case and is not logged. Any other
                    // error, such as a missing directory or denied access, is logged and also
                    // reported as false.
                    if (lastError != 0x2) // file not found
                    {
                        Log.ErrorFormat("Exception while checking for manual moved files db processing flag. Details: {0}", new Win32Exception(lastError));
                    }

                    return false;
                }
            });
        }
    }
}
