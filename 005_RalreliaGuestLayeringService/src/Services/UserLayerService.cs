/*
 * Finds or creates a user's layer disk and gives each user SID a numeric layer id used to mount
 * it. EnsureUserLayerDiskExists first looks up the share assigned to the user and stores it on the
 * per-user record. Then, through context.AsUser, it finds an existing disk path or builds a new
 * one, makes sure its folder exists and asks the size service for a size. New disks are
 * range-checked and created, and the path is saved per user. InstantiateUserElasticLayer later
 * turns that SID and path into an ElasticLayer, taking its id from a shared SID-to-id map. The
 * constructor seeds that map from the registry's volatile user data, new ids are written back
 * there, and GetLayerId reads the same map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Uni.Core.Contract.GuestServices;
using Uni.Core.Interfaces;
using Ralrelia.Guest.Core;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.LayeringService.Services.Assignments.Interfaces;
using Ralrelia.Guest.LayeringService.Services.Assignments.Layers;
using Uni.Core.LayerAnalysis;

namespace Ralrelia.Guest.LayeringService.Services
{
    public partial class UserLayerService : IUserLayerService
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IFileService _file;
        private readonly IPathGenerator _pathGenerator;
        private readonly IUserLayerCreationService _userLayerCreationService;
        private readonly IPathService _pathService;
        private readonly IAdvancedFileService _advancedFile;
        private readonly IUserInfoService _userInfoService;
        private readonly IAssignmentDatabase<ShareInfo> _assignmentDatabase;
        private readonly IRegistryRoot _registryRoot;
        private readonly IUserLayerSizeService _userLayerSizeService;
        private readonly ILayerSettingsService _layerSettingsService;

        /// <summary>
        /// 0x40000000 is 2^30 bytes, so dividing a byte count by this gives whole GiB and
        /// multiplying does the reverse.
        /// </summary>
        public const ulong OneGbInBytes = 0x40000000UL;
        public const int VdiConfigNumber = 0;
        public const long VdiLayerId = 0x169000000L;
        /// <summary>
        /// Used as the Revision of every revision info built by InstantiateUserElasticLayer.
        /// </summary>
        public const int RevNum = 1;
        public const string P1Label = "UDiskP1V0R1";
        /// <summary>
        /// Used as the Priority of every user ElasticLayer built here.
        /// </summary>
        public const int Priority = -1;
        /// <summary>
        /// These two bounds only fill the bogus-size log line and exception; the range check itself
        /// uses UserLayerSizeService's own limits.
        /// </summary>
        public const ulong UserLayerSizeLimitInGbMin = 10;
        public const ulong UserLayerSizeLimitInGbMax = 2010;

        /// <summary>
        /// Keyed by user SID and shared by concurrent callers, which is why a ConcurrentDictionary
        /// and atomic add are used.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _userLayerIds;

        // When we start up, we populate the userLayerIds dictionary with starting values from the registry volatile data, and then we
        // base our generated Ids on the previous Ids we've seen. Note that we start at 1, not 0: starting at 0 warranted special logic
        // to differentiate the sid lookup failure case from the 0 LayerId case (e.g. it's an already-running VM).
        private long _sessionHostLayerIdAddend = 1;
        /// <summary>
        /// A generated id is this base plus a sequence number. With 3 volatile entries at startup,
        /// the addend starts at 4, the first Increment returns 5, and 5 - 1 gives
        /// SessionHostLayerIdBase + 4; with no entries, the first id is base + 1.
        /// </summary>
        public const long SessionHostLayerIdBase = 0x2480000000000000L;

        public UserLayerService(
            IFileService file,
            IPathGenerator pathGenerator,
            IUserLayerCreationService userLayerCreationService,
            IPathService pathService,
            IAdvancedFileService advancedFile,
            IUserInfoService userInfoService,
            IAssignmentDatabase<ShareInfo> assignmentDatabase,
            IRegistryRoot registryRoot,
            IUserLayerSizeService userLayerSizeService,
            ILayerSettingsService layerSettingsService)
        {
            _file = file;
            _pathGenerator = pathGenerator;
            _userLayerCreationService = userLayerCreationService;
            _pathService = pathService;
            _advancedFile = advancedFile;
            _userInfoService = userInfoService;
            _assignmentDatabase = assignmentDatabase;
            _registryRoot = registryRoot;
            _userLayerSizeService = userLayerSizeService;
            _layerSettingsService = layerSettingsService;

            try
            {
                // CreateSubKey opens the key or makes it if absent, so a first boot still reaches
                // the volatile data.
                using (var serviceParameters = _registryRoot.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\services\ULayer\Parameters", RegistryKeyPermissionCheck.ReadWriteSubTree).As<ILayerSettings>(true))
                {
                    if (serviceParameters != null)
                    {
                        // Copies only each volatile user's LayerId, keyed by the SID string.
                        _userLayerIds = new ConcurrentDictionary<string, long>(serviceParameters.Volatile.Users.ToDictionary(x => x.Key, x => x.Value.LayerId));
                        _sessionHostLayerIdAddend = _userLayerIds.Count + 1;    // Start our master sequence number at one past the number of entries retrieved from Volatile
                        Log.InfoFormat("Repopulated userLayerIds with {0} entries", _userLayerIds.Count);
                    }
                    else
                    {
                        Log.InfoFormat("Volatile Users registry is empty.");
                        _userLayerIds = new ConcurrentDictionary<string, long>();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading the registry leaves an empty map, so ids are then
                // generated from scratch.
                Log.InfoFormat("Ignoring exception repopulating SID and LayerId from registry {0}", ex.Data);
                _userLayerIds = new ConcurrentDictionary<string, long>();
            }
        }

        /// <summary>
        /// Returns the mount path, whether a disk was created on this call, and the computed size
        /// in bytes.
        /// </summary>
        public UserLayerMountedResult EnsureUserLayerDiskExists(IRequestContext context)
        {
            Log.InfoFormat("Finding or creating user layer for user {0}", context.User.Name);
            Log.InfoFormat("Default virtual disk format for user layer is set to {0}", _layerSettingsService.DefaultUserLayerVHDXDisabled ? "VHD" : "VHDX");
            var shareInfo = FindAndSaveShareInfo(context);
            // Path lookup, folder creation and sizing all run inside the AsUser delegate, whose
            // anonymous result carries them out to the code below.
            var layerInfo = context.AsUser(() =>
                {
                    var uepPath = LocateUepForUser(context.User, shareInfo);
                    var createNewUserLayer = false;
                    // Null means neither the SID nor the sAMAccountName lookup found a disk; the
                    // new path is VHDX unless the default VHDX setting is disabled.
                    if (uepPath == null)
                    {
                        uepPath = _pathGenerator.BuildUserLayerPath(context.User, shareInfo, !_layerSettingsService.DefaultUserLayerVHDXDisabled);
                        createNewUserLayer = true;
                    }

                    var uepDirectory = Path.GetDirectoryName(uepPath);
                    // The just-created flag makes the size service poll the quota on the new
                    // folder instead of querying it once.
                    var uepDirectoryJustCreated = EnsureDirectoryExists(uepDirectory);

                    // Size is computed even for an existing disk and is returned in the result,
                    // though only new disks use it for creation.
                    var size = _userLayerSizeService.GetNewUserLayerSizeInBytes(uepDirectory, context.User, uepDirectoryJustCreated);
                    return new
                    {
                        CreateNewUserLayer = createNewUserLayer,
                        Path = uepPath,
                        Size = size
                    };
                });

            if (layerInfo.CreateNewUserLayer)
            {
                // Only new disks are checked. For example, a 5 GiB proposal is below the 10 GiB
                // minimum, so it is logged and thrown with SpecifiedSize "5".
                if (!_userLayerSizeService.IsProposedUserLayerSizeValid(layerInfo.Size))
                {
                    // The GB figure uses integer division and a uint cast, so fractional GiB is
                    // dropped from the message.
                    Log.ErrorFormat(Ralrelia.Guest.LayeringService.Resources.EventLogMessages.UsersUserLayerBogusSize,
                        (uint)(layerInfo.Size / OneGbInBytes),
                        UserLayerSizeLimitInGbMin,
                        UserLayerSizeLimitInGbMax);
                    throw Uni.Core.Handlers.Exceptions.GlobalizedErrorException.Create(
                        Uni.Core.Resources.ErrorMessageId.USERLAYERBOGUSSIZE,
                        new Uni.Core.Contract.Results.UserLayerBogusSizeCategory
                        {
                            SpecifiedSize = ((uint)(layerInfo.Size / OneGbInBytes)).ToString(),
                            MinimumSize = UserLayerSizeLimitInGbMin.ToString(),
                            MaximumSize = UserLayerSizeLimitInGbMax.ToString()
                        });
                }
                _userLayerCreationService.CreateUserLayerAt(context, layerInfo.Path, layerInfo.Size);
                Log.InfoFormat("Created new user layer at '{0}', size {1} GB", layerInfo.Path, (layerInfo.Size / OneGbInBytes));
            }

            // An empty path is logged as the image's default writable volume.
            Log.InfoFormat("Returning user layer path {0}", !string.IsNullOrEmpty(layerInfo.Path) ? layerInfo.Path : "(image default writable volume)");

            // We need to save the UEP path for this user.
            SaveUepPath(context.User, layerInfo.Path);

            return new UserLayerMountedResult
            {
                MountPath = layerInfo.Path,
                NewUserLayerCreated = layerInfo.CreateNewUserLayer,
                SizeInBytes = layerInfo.Size
            };
        }

        // returns true if we created the directory, false otherwise
        private bool EnsureDirectoryExists(string directory)
        {
            var justCreated = false;
            if (!_file.DirectoryExists(directory))
            {
                _file.CreateDirectory(directory);
                justCreated = true;
            }
            return justCreated;
        }

        // Note: the UEP path follows the Share, not the user
        private string LocateUepForUser(IWindowsId windowsId, ShareInfo shareInfo)
        {
            // The second lookup runs only when the first returns null.
            return LocateUepForUser(windowsId, shareInfo, true) ?? // First, try SID
                   LocateUepForUser(windowsId, shareInfo, false); // Second, try sAMAccountName
        }

        // Here we go find the assignment of an existing disk/share to this user, or return null so we can create a new one.
        public ShareInfo FindShareInfo(IRequestContext context)
        {
            // Only the first assignment is used when several exist; the lookup runs under the
            // context's AsConfigUser.
            return context.AsConfigUser(() => _assignmentDatabase.GetItemsAssignedTo(context.User).FirstOrDefault());
        }

        // We need to keep a copy of the share info along on the service side.
        private ShareInfo FindAndSaveShareInfo(IRequestContext context)
        {
            var shareInfo = FindShareInfo(context);
            // Stored even when null, which replaces any share saved earlier for this user.
            _userInfoService.Get(context.User).ShareInfo = shareInfo;
            return shareInfo;
        }

        private void SaveUepPath(IWindowsId windowsId, string uepPath)
        {
            _userInfoService.Get(windowsId).UepPath = uepPath;
        }

        public string GetUepPath(IWindowsId windowsId)
        {
            // Returns whatever SaveUepPath last stored for this user, which
            // EnsureUserLayerDiskExists does on every call.
            return _userInfoService.Get(windowsId).UepPath;
        }

        // Layer ID is a sequence number we generate here for each user; the range starts at SessionHostLayerIdBase.
        public ElasticLayer InstantiateUserElasticLayer(IWindowsId windowsId, string uepPath)
        {
            long layerId;
            // A SID seen before, whether generated in this process or seeded from the registry,
            // keeps its id, so repeated calls give the same layer id.
            if (_userLayerIds.TryGetValue(windowsId.Sid, out layerId))       // Look for existing cached session layer
            {
                Log.InfoFormat("Using existing LayerId 0x{0:X} ({1})", layerId, layerId);
            }
            else                                                             // Create one new
            {
                // The increment is atomic, and a SID added meanwhile by another call keeps
                // the id already stored for it.
                layerId = SessionHostLayerIdBase + Interlocked.Increment(ref _sessionHostLayerIdAddend) - 1;
                // If another call added this SID between the lookup and here, that call's id wins
                // and the sequence number just taken is skipped.
                if (!_userLayerIds.TryAdd(windowsId.Sid, layerId))
                    layerId = _userLayerIds[windowsId.Sid];
                Log.InfoFormat("Generated new LayerId 0x{0:X} ({1})", layerId, layerId);

                // Record the new context in Volatile data
                try
                {
                    // Only newly generated ids are written back, so the next service start can
                    // seed the map with them.
                    using (var serviceParameters = _registryRoot.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\services\ULayer\Parameters", RegistryKeyPermissionCheck.ReadWriteSubTree).As<ILayerSettings>(true))
                    {
                        serviceParameters.Volatile.Users[windowsId.Sid].LayerId = layerId;
                    }
                }
                catch (Exception ex)
                {
                    // On failure the id lives only in the in-memory map and is not seeded on the
                    // next start.
                    Log.InfoFormat("Ignoring an exception while saving volatile registry data {0}", ex.Data);
                }
            }

            var layerRevisionInfo = new LayerInfo.LayerRevisionInfo
            {
                Id = layerId,
                FileName = uepPath,
                Revision = RevNum
            };

            // Image ID should just uniquely identify ourselves
            string imageId = "ULayer_";
            var backSlashIndex = windowsId.Name.IndexOf(@"\", StringComparison.Ordinal);
            if (backSlashIndex != -1)      // Sometimes Gina sends us back a SAM name, sometimes just a user name
                imageId += windowsId.Name.Substring(backSlashIndex + 1);
            else
                imageId += windowsId.Name;

            // The same layerId is used for both the layer and its revision, so the two stay
            // matched.
            return new ElasticLayer(new LayerInfo
            {
                Id = layerId,
                Name = imageId,
                Priority = Priority,
                ScriptPath = null,
                OsLayerId = null
            },
            layerRevisionInfo,
            CompositingPhase.View,
            true);
        }

        // Returns 0 if not found
        public long GetLayerId(IWindowsId windowsId)
        {
            long layerId;
            // Unlike InstantiateUserElasticLayer, this never generates or stores an id; generated
            // ids are the base plus at least 1, so they are never 0.
            if (_userLayerIds.TryGetValue(windowsId.Sid, out layerId))       // Look for existing cached session layer
            {
                Log.InfoFormat("Found LayerId 0x{0:X} ({1}) for {2}", layerId, layerId, windowsId.Name);
                return layerId;
            }
            return 0;
        }
    }
}
