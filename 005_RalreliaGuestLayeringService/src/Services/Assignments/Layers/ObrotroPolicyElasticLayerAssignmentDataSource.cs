/*
 * Reads layer assignments defined by policy from a registry key under LocalMachine whose entries
 * name packages as "layerId.revision". GetLastModified returns the key's last write time and
 * LoadData returns the parsed assignments, and both open the key through OpenKey. When the
 * disabling setting is on, OpenKey returns null, so GetLastModified returns null and LoadData
 * returns an empty list. Exceptions in either method are logged and swallowed and produce those
 * same empty results. All assignments that parse are wrapped in a single UserLayerInfo group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using Uni.Core.Contract.GuestServices;
using Uni.Core.Interfaces;
using Ralrelia.Guest.Core.RegistryDefinitions;
using Ralrelia.Guest.Core.Services;

namespace Ralrelia.Guest.LayeringService.Services.Assignments.Layers
{
    public class ObrotroPolicyElasticLayerAssignmentDataSource : CachedDataSource<IList<UserLayerInfo>>
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        public const char PackageIdSeparator = '.';

        /// <summary>
        /// This path is opened under LocalMachine with read access to the subtree.
        /// </summary>
        private const string RegistryPath = @"SOFTWARE\Ralrelia\ULayer\Packages";

        private readonly IRegistryRoot _registryRoot;
        private readonly INativeMethods _nativeMethods;
        private readonly ILayerSettingsService _layerSettingsService;

        public ObrotroPolicyElasticLayerAssignmentDataSource(IRegistryRoot registryRoot, INativeMethods nativeMethods, ILayerSettingsService layerSettingsService)
        {
            _registryRoot = registryRoot;
            _nativeMethods = nativeMethods;
            _layerSettingsService = layerSettingsService;
        }

        /// <summary>
        /// Returns null when the feature is disabled, when the key is absent, or when an exception
        /// occurs.
        /// </summary>
        protected override IComparable GetLastModified()
        {
            try
            {
                using (var key = OpenKey())
                {
                    if (key != null)
                    {
                        // A null class buffer with size 0 means no class name is read. Of all the
                        // outputs, only lastWriteTime is used.
                        uint classSize = 0;
                        long lastWriteTime = 0;
                        uint unused1 = 0, unused2 = 0, unused3 = 0, unused4 = 0, unused5 = 0, unused6 = 0, unused7 = 0;
                        _nativeMethods.RegQueryInfoKey(key.Handle, null, ref classSize, IntPtr.Zero, out unused1, out unused2, out unused3, out unused4, out unused5, out unused6, out unused7, out lastWriteTime);
                        // FromFileTime turns the FILETIME value into local time.
                        return DateTime.FromFileTime(lastWriteTime);
                    }
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Unexpected exception in GetLastModified. Details: {0}", e);
            }

            return null;
        }

        protected override IList<UserLayerInfo> LoadData()
        {
            try
            {
                using (var key = OpenKey().As<IPackagesKey>(true))
                {
                    // key is null when the feature is disabled or the key is absent, and the
                    // null-conditionals carry that through to assignments.
                    var packageIds = key?.PackageIds;
                    // Entries that fail to parse come back as null and are dropped here. For
                    // example, "1234.5" is kept and "1234" is dropped.
                    var assignments = packageIds?.Select(ParseAssignment).Where(a => a != null).ToArray();
                    // A key that exists but lists no packages still produces a group with zero
                    // assignments, so the "missing or empty" log below is not written in that
                    // case.
                    if (assignments != null)
                    {
                        Log.InfoFormat("Processed {0} policy defined packages.", assignments.Length);
                        // All policy packages share the fixed Sid "ObrotroPolicy", which becomes
                        // the lookup key downstream.
                        return new List<UserLayerInfo> {new UserLayerInfo {Sid = "ObrotroPolicy", Name = "ObrotroPolicyGroup", LayerAssignments = assignments}};
                    }

                    Log.InfoFormat("The key '{0}' is missing or empty.", RegistryPath);
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Unexpected exception in LoadData. Details: {0}", e);
            }

            // An empty list, rather than null, is returned on every failure path.
            return new List<UserLayerInfo>();
        }

        private IRegKey OpenKey()
        {
            // When the setting disables policy assignments, the registry is never read.
            if (_layerSettingsService.ObrotroPolicyElasticLayerAssignmentDisabled)
            {
                return null;
            }

            return _registryRoot.LocalMachine.OpenSubKey(RegistryPath, Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree);
        }

        private static UserLayerInfo.LayerAssignment ParseAssignment(string idStr)
        {
            // An id must split into exactly two numeric parts. "1.2.3" gives three parts and "a.5"
            // fails parsing, so both are rejected.
            var idParts = idStr.Split(PackageIdSeparator);
            if (idParts.Length == 2 && long.TryParse(idParts[0], out long layerId) && int.TryParse(idParts[1], out int revisionNumber))
            {
                // {0:x} logs the layer id in hex, so layer 255 revision 2 appears as "ff.R2".
                Log.InfoFormat("Discovered policy defined package {0:x}.R{1}", layerId, revisionNumber);
                return new UserLayerInfo.LayerAssignment
                {
                    LayerId = layerId,
                    RevisionNumber = revisionNumber
                };
            }

            Log.ErrorFormat("Invalid package specification: {0}.", idStr);
            return null;
        }
    }
}
