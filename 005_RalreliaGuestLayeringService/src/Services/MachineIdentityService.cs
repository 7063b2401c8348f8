/*
 * Answers questions about the current machine: its group SIDs, image info, OS type, Windows
 * version, elastic layer mode and whether a user personalization layer registry key exists. The
 * file- and registry-based values are held in Lazy fields, so each is read on the first access of
 * its property and then reused. The file readers catch their own errors and return defaults.
 * GetMachineGroupSids is not cached and queries its two sources on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;
using Microsoft.Win32;
using Uni.Core.Contract;
using Uni.Core.Contract.GuestServices;
using Uni.Core.Interfaces;
using Ralrelia.Guest.Core.RegistryDefinitions;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    public class MachineIdentityService : IMachineIdentityService
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        private readonly IActiveDirectoryInfoService _adInfoService;
        private readonly IGuestMachineAssociationService _machineAssociationService;
        private readonly ILayerSettingsService _layerSettingsService;
        private readonly IWindowsPassthroughService _windowsPassthroughService;
        private readonly IFileService _fileService;
        private readonly IJsonConverter _jsonConverter;
        private readonly IRegistryRoot _registryRoot;

        private readonly Lazy<ImageInfo> _imageInfo;
        private readonly Lazy<OSType> _osType;
        private readonly Lazy<ElasticLayerMode> _elMode;
        private readonly Lazy<string> _windowsVersion;
        private readonly Lazy<bool> _uplInstalled;
        /// <summary>
        /// Both paths are fixed to drive C:, whatever drive the system uses.
        /// </summary>
        public static readonly string OsTypeFilePath = Path.Combine("C:\\", "Program Files\\Ralrelia\\Etc", "OSType.txt");
        public static readonly string ImageInfoFilePath = Path.Combine("C:\\", "Program Files\\Ralrelia\\Etc", "ImageInfo.json");

        public MachineIdentityService(IActiveDirectoryInfoService adInfoService, IGuestMachineAssociationService machineAssociationService, ILayerSettingsService layerSettingsService,
            IWindowsPassthroughService windowsPassthroughService, IFileService fileService, IJsonConverter jsonConverter, IRegistryRoot registryRoot, IImpersonator impersonator)
        {
            _adInfoService = adInfoService;
            _machineAssociationService = machineAssociationService;
            _layerSettingsService = layerSettingsService;
            _windowsPassthroughService = windowsPassthroughService;
            _fileService = fileService;
            _jsonConverter = jsonConverter;
            _registryRoot = registryRoot;

            // We want to delay reading these until they're actually needed (some may not be available at construction), and cache them after the first successful read
            _imageInfo = new Lazy<ImageInfo>(() => impersonator.RunAsSelf(GetImageInfo));
            _osType = new Lazy<OSType>(GetOsType);
            _elMode = new Lazy<ElasticLayerMode>(GetElasticLayerMode);
            _windowsVersion = new Lazy<string>(GetWindowsVersion);
            _uplInstalled = new Lazy<bool>(GetUplInstallationStatus);
        }

        private ImageInfo GetImageInfo()
        {
            try
            {
                Log.InfoFormat("ImageInfo path: {0}", ImageInfoFilePath);
                var imageInfoString = _fileService.ReadAllText(ImageInfoFilePath);
                Log.InfoFormat("ImageInfo path: {0}", imageInfoString);
                var imageInfo = _jsonConverter.Deserialize<ImageInfo>(imageInfoString);
                Log.InfoFormat("ImageInfo: {0}, {1}", imageInfo.OsLayerId, imageInfo.OsLayerName);
                // A zero id or an empty name counts as unusable and goes to the catch, so a parsed
                // but incomplete file gets the same fallback as a missing one.
                if (imageInfo.OsLayerId == 0 || string.IsNullOrEmpty(imageInfo.OsLayerName)) throw new FormatException("Image info file missing required information.");
                return imageInfo;
            }
            catch (Exception ex)
            {
                Log.WarnFormat("Error reading or parsing ImageInfo. Returning error structure: {0}", ex);
                // Fallback returned for any read, parse or validation failure; callers can
                // recognise it by this id and name.
                return new ImageInfo { OsLayerId = 140989193, OsLayerName = "Unknown OS Layer" };
            }
        }

        /// <summary>
        /// Used only by GetMachineGroupSids, so the override decides which association SIDs match.
        /// </summary>
        private string GetMachineName()
        {
            //Override will always be used if present
            var machineName = _layerSettingsService.MachineNameOverride;
            // A non-empty override always wins, and an empty string counts as absent.
            return (!string.IsNullOrEmpty(machineName)) ? machineName : _windowsPassthroughService.GetMachineName();
        }

        private ElasticLayerMode GetElasticLayerMode()
        {
            Log.InfoFormat("Reading Elastic Layer Mode...");
            using (var unikcdrvKey = _registryRoot.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services\unikcdrv", RegistryKeyPermissionCheck.ReadSubTree).As<IUnikcdrvKey>())
            {
                // A missing key or value maps to None. Any number that is not a defined
                // ElasticLayerMode member also becomes None rather than an unnamed enum value.
                var elDword = unikcdrvKey?.ElasticLayerMode ?? (int) ElasticLayerMode.None;
                var elMode = (ElasticLayerMode) (Enum.IsDefined(typeof(ElasticLayerMode), elDword) ? elDword : (int) ElasticLayerMode.None);
                Log.InfoFormat("Elastic Layering Mode = {0}", elMode);
                return elMode;
            }
        }

        /// <summary>
        /// The two sources are queried independently, so a failing or null source adds nothing
        /// while the other still counts.
        /// </summary>
        public IEnumerable<string> GetMachineGroupSids()
        {
            var outList = new List<string>();
            var machineName = GetMachineName();
            Log.DebugFormat("Machine Name being used: {0}", machineName);

            //Messy, but we don't know what sorts of exceptions "MachineGroupSidList" will throw...at least for now.  So we need to catch everything.
            var localResults = TryToGetNewValues(() => _adInfoService.MachineGroupSidList);
            if (localResults != null) outList.AddRange(localResults);

            //Messy, but we don't know what sorts of exceptions "GetMatchingSidsFor(machineName)" will throw...at least for now.  So we need to catch everything.
            var assocResults = TryToGetNewValues(() => _machineAssociationService.GetMatchingSidsFor(machineName));
            if (assocResults != null) outList.AddRange(assocResults);

            // Distinct removes SIDs reported by both sources; it is deferred, so it runs each time
            // the returned sequence is enumerated.
            return outList.Distinct();
        }

        /// <summary>
        /// The first access runs GetImageInfo under RunAsSelf, and later accesses reuse that
        /// result.
        /// </summary>
        public ImageInfo ImageInfo { get { return _imageInfo.Value; } }

        /// <summary>
        /// Turns any exception into a null result and logs it only at debug level.
        /// </summary>
        private IEnumerable<string> TryToGetNewValues(Func<IEnumerable<string>> workerFunc)
        {
            IEnumerable<string> results = null;

            try
            {
                results = workerFunc.Invoke();
            }
            catch (Exception e)
            {
                Log.DebugFormat("Exception encountered when collecting Machine Group Sids: {0}", e);
            }

            return results;
        }

        private OSType GetOsType()
        {
            try
            {
                // The file text must parse as an OSType. Anything else, including a missing file,
                // is logged and falls back to WindowsDesktop.
                return (OSType) Enum.Parse(typeof(OSType), _fileService.ReadAllText(OsTypeFilePath));
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Unable to determine OSType: {0}", e);
            }
            return OSType.WindowsDesktop;
        }

        /// <summary>
        /// Builds a version string from BuildLabEx, replacing its first part with CurrentBuild when
        /// that is higher and its second part with UBR. Example: BuildLabEx "19041.1.amd64fre.x",
        /// CurrentBuild "19044" and UBR 2006 give "19044.2006.amd64fre.x". A missing key returns
        /// null.
        /// </summary>
        private string GetWindowsVersion()
        {
            using (var currentVersionKey = _registryRoot.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", RegistryKeyPermissionCheck.ReadSubTree).As<ICurrentVersionKey>())
            {
                //Start with null so in the event of something bad happening we don't return garbage
                if(currentVersionKey == null) return null;
                var result = currentVersionKey.BuildLabEx;
                var resultSplit = result.Split('.');
                Log.InfoFormat("currentVersionKey BuildLabEx '{0}', UBR '{1}', CurrentBuild '{2}'", currentVersionKey.BuildLabEx, currentVersionKey.Ubr, currentVersionKey.CurrentBuild);
                if(resultSplit.Length > 0)
                {
                    long resultMajor;
                    try
                    {
                        // A first part that is not a number makes this conversion throw, and the
                        // method then returns only CurrentBuild.UBR, such as "19044.2006".
                        resultMajor = Convert.ToInt64(resultSplit[0]);
                    }
                    catch
                    {
                        var resultCustom = currentVersionKey.CurrentBuild + "." + Convert.ToString(currentVersionKey.Ubr);  //Failed grabbing major version from BuildLabEx, use builds go in Obrotro instead
                        Log.InfoFormat("Failed splitting/pulling major version from BuildLabEx '{0}', returning CurrentBuild.UBR '{1}'", resultSplit[0], resultCustom);
                        return resultCustom;
                    }

                    // CurrentBuild replaces the first part only when it is numerically greater; an
                    // equal or lower value keeps BuildLabEx's own number.
                    if (Convert.ToInt64(currentVersionKey.CurrentBuild) > resultMajor) //In the event of two Windows Updates one a day, Obrotro will grab the wrong update 2001:xxxx versus 2002:xxxx.  Account for that
                    {
                        Log.InfoFormat("Updating BuildLabEx major version '{0}' to CurrentBuild '{1}'", resultSplit[0], currentVersionKey.CurrentBuild);
                        resultSplit[0] = currentVersionKey.CurrentBuild;
                    }
                }
                // Whenever a second part exists, it is replaced by UBR no matter what it held
                // before.
                if (resultSplit.Length > 1) //There was another version, most likely from a days other update ending in xxxx.2222.  Account for that
                {
                    Log.InfoFormat("Updating BuildLabEx minor version '{0}' to UBR '{1}'", resultSplit[1], currentVersionKey.Ubr);
                    resultSplit[1] = Convert.ToString(currentVersionKey.Ubr);
                }

                result = String.Join(".", resultSplit);
                Log.InfoFormat("Original BuildLabEx '{0}', updated '{1}'", currentVersionKey.BuildLabEx, result);
                return result;
            }
        }

        private bool GetUplInstallationStatus()
        {
            //Must check if the key (denoting the UPL plugin) exists, and not against version which will be set to 24.5 by default
            return _registryRoot.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\AppLayering\UserPersonalizationLayer", RegistryKeyPermissionCheck.ReadSubTree) != null;
        }

        public OSType OsType
        {
            get { return _osType.Value; }
        }

        public string WindowsVersion
        {
            get { return _windowsVersion.Value;}
        }

        public ElasticLayerMode ElasticLayerMode
        {
            get { return _elMode.Value; }
        }

        public bool UplInstalled
        {
            get { return _uplInstalled.Value; }
        }
    }
}
