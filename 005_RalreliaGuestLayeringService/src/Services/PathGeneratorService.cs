/*
 * Builds where a user's layer disk lives on the share, using the layer settings, the user's
 * Windows id and the machine image identity. The private BuildUserLayerPath picks one root from
 * five settings in a fixed priority. It then adds a Users\domain_user segment unless that root
 * came from an expandable template, an OS-layer folder, and the disk file name when asked. The
 * three public entry points differ only in the flags they pass: a concrete path, a pattern with a
 * wildcard OS-layer name, or the folder without a file name. Template roots go through AD
 * attribute and environment variable expansion first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.LayeringService.Interfaces;
using Uni.Core.Base.Extensions;
using Uni.Core.Interfaces;
using log4net;
using Uni.Core.Contract;
using Uni.Core.Contract.GuestServices;

namespace Ralrelia.Guest.LayeringService.Services {
    public class PathGeneratorService : IPathGenerator {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        private readonly ILayerSettingsService _settingsService;
        private readonly IMachineIdentityService _identityService;
        private readonly IEnvironment _environment;
        private readonly IActiveDirectoryQueryService _adQueryService;

        // ReSharper disable once RedundantDefaultMemberInitializer
        private static readonly IReadOnlyDictionary<ElasticLayerMode, string> ModeDiskFileExtensions = new Dictionary<ElasticLayerMode, string> {
            {ElasticLayerMode.Disabled, ""},
            {ElasticLayerMode.Office365Old, "_O365"},
            {ElasticLayerMode.Office365NewSession, "_O365session"}
        };

        public PathGeneratorService(ILayerSettingsService settingsService, IMachineIdentityService identityService,
            IActiveDirectoryQueryService adQueryService, IEnvironment environment) {
            _settingsService = settingsService;
            _identityService = identityService;
            _environment = environment;
            _adQueryService = adQueryService;
        }

        /// <summary>
        /// Pattern form: the OS folder name ends in "*" in place of the OS layer name, so it
        /// matches disks kept under any OS layer name that has the same layer id.
        /// </summary>
        public string BuildUserLayerPathPattern(IWindowsId windowsId, ShareInfo shareInfo, bool vhdx) =>
            BuildUserLayerPath(windowsId, shareInfo, true, true, vhdx);

        public string BuildUserLayerPath(IWindowsId windowsId, ShareInfo shareInfo, bool vhdx) =>
            BuildUserLayerPath(windowsId, shareInfo, false, true, vhdx);

        public string BuildUserLayerFolder(IWindowsId windowsId, ShareInfo shareInfo) =>
            BuildUserLayerPath(windowsId, shareInfo, false, false, false);

        private string BuildUserLayerPath(IWindowsId windowsId, ShareInfo shareInfo, bool asPattern, bool includeVhdName, bool vhdx) {
            var repoPathStudio = _settingsService.LayerRepositoryPathFromStudio;
            var customUserLayerPath = _settingsService.CustomUserLayerPath;
            var userLayerSharePath = _settingsService.UserLayerSharePath;
            var repositoryPath = _settingsService.LayerRepositoryPath;

            string customUserLayerPathName = "CustomUserLayerPath";
            string userLayerShareName = "UserLayerSharePath";
            string shareJsonName = "Path from Share.json";
            string repoPathName = "RepositoryPath";

            var paramWasExpanded = false;
            var repoPath = "";
            // Root priority is the studio policy path (skipped when studio policies are disabled),
            // then the custom path, the user layer share, the share info path and the repository
            // path. The first non-empty value wins.
            if (!_settingsService.ObrotroStudioPoliciesDisabled && !string.IsNullOrEmpty(repoPathStudio)) {
                // A studio value containing "%" or "#" is treated as a template and expanded like
                // the custom path. Without either character it is used as a plain share root.
                if (repoPathStudio.Contains("%") || repoPathStudio.Contains("#")) {
                    Log.InfoFormat("Using {0} = '{1}' from Obrotro Studio Policies.", customUserLayerPathName,
                        repoPathStudio);
                    repoPath = ExpandEnvironmentVariables(windowsId, repoPathStudio);
                    Log.InfoFormat("Expanded CustomUserLayerPath '{0}'", repoPath);
                    paramWasExpanded = true;
                }
                else {
                    repoPath = repoPathStudio;
                    Log.InfoFormat("Using {0} = '{1}' from Obrotro Studio Policies.", userLayerShareName, repoPath);
                }
            }
            else if (!string.IsNullOrEmpty(customUserLayerPath)) {
                Log.InfoFormat("Using {0} = '{1}' from ULayer settings.", customUserLayerPathName, customUserLayerPath);
                repoPath = ExpandEnvironmentVariables(windowsId, customUserLayerPath);
                Log.InfoFormat("Expanded CustomUserLayerPath '{0}'", repoPath);
                paramWasExpanded = true;
            }
            else if (!string.IsNullOrEmpty(userLayerSharePath)) {
                repoPath = userLayerSharePath;
                Log.InfoFormat("Using {0} = '{1}' from ULayer settings", userLayerShareName, repoPath);
            }
            else if (shareInfo?.Path != null && !string.IsNullOrEmpty(shareInfo.Path)) {
                repoPath = shareInfo.Path;
                Log.InfoFormat("Using {0} = '{1}' from ULayer settings", shareJsonName, repoPath);
            }
            else if (!string.IsNullOrEmpty(repositoryPath)) {
                repoPath = repositoryPath;
                Log.InfoFormat("Using {0} = '{1}' from ULayer settings", repoPathName, repoPath);
            }
            else {
                // With no root at all, every public variant gets an empty string instead of an
                // exception.
                Log.ErrorFormat("No RepositoryPath");
                return "";
            }

            // Only plain roots get the Users\DOMAIN_user segment. An expanded template is used as
            // the user directory as it stands.
            if (!paramWasExpanded) {
                repoPath = Path.Combine(repoPath, "Users",
                    BuildUserLayerDomainDirectory(windowsId.DomainName(), windowsId.CanonicalName()));
            }

            return Path.Combine(repoPath, BuildUserLayerOsDirectoryName(asPattern),
                includeVhdName ? BuildUserLayerName(windowsId, vhdx) : "");
        }

        private string BuildUserLayerDomainDirectory(string domainName, string userName) => domainName + "_" + userName;

        private string BuildUserLayerName(IWindowsId windowsId, bool vhdx) { // ReSharper disable once RedundantAssignment
            var diskType = _identityService.ElasticLayerMode;
            return windowsId.CanonicalName() +
                   ModeDiskFileExtensions.GetValueOrDefault(diskType, diskType.ToString()) + "." +
                   (vhdx ? "vhdx" : "vhd");
        }

        private string BuildUserLayerOsDirectoryName(bool asPattern) {
            var image = _identityService.ImageInfo;
            // OsLayerId is written in upper-case hex, so 418 becomes 1A2.
            return $"{image.OsLayerId:X}_{(asPattern ? "*" : image.OsLayerName)}";
        }

        private string ExpandEnvironmentVariables(IWindowsId windowsId, string path) {
            // expand AD attributes first, so that AD attributes can be expanded into the environment variables
            // but environment variables cannot be expanded into ad attributes
            var expanded = GetAdAttributes(windowsId)
                        .Where(a => !a.Value.GetType().IsArray)
                        .Select(a => new { Key = $"#{a.Key}#", Value = a.Value.ToString() })
                        .Concat(new[] {
                            new { Key = "%USERDOMAIN%", Value = windowsId.DomainName() },
                            new { Key = "%USERNAME%", Value = windowsId.CanonicalName() }
                        })
                        .Aggregate(path, (r, a) => Regex.Replace(r, Regex.Escape(a.Key), a.Value, RegexOptions.IgnoreCase));

            var expanded2 = _environment.ExpandEnvironmentVariables(expanded);

            return expanded2;
        }

        /// <summary>
        /// Returns an empty dictionary when AD expansion is disabled or the query throws, so any
        /// #name# tokens then stay in the path unexpanded.
        /// </summary>
        private Dictionary<string, object> GetAdAttributes(IWindowsId windowsId) {
            if (_settingsService.AdAttributesInPathDisabled) {
                Log.InfoFormat("Ad Attribute expanded in paths has been disabled");
                return new Dictionary<string, object>();
            }

            try {
                return _adQueryService.GetAdAttributes(windowsId.Name);
            }
            catch (Exception ex) {
                Log.ErrorFormat("Caught error getting attributes for the user: {0}", ex);
                return new Dictionary<string, object>();
            }
        }
    }
}
