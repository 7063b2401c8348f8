/*
 * Tracks one logon's layers under a single lock, then decides whether Windows Search must set up
 * its index again. Prepare records the user layer volume. InitializeSearchIndexService sets how
 * many layers to expect and resets the tallies. Each added or failed layer bumps a tally and asks
 * EvaluateForFinishPhase whether the count is complete; when it is, FinishBuildingSearchEntryList
 * compares the hashes and acts. Without a prior Prepare there is no user layer path, and only a
 * forced setup does anything.
 */
using System;
using System.Reflection;
using log4net;
using Ralrelia.Guest.Core;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    /// <summary>
    /// The search index a user layer keeps was built over the layers the user had then; the
    /// layer metadata keeps the hash of that assignment set as IndexerHash. Once every layer of the
    /// logon is in, an index built over another set, or a forced search setup, makes Windows
    /// Search set itself up again: its SetupCompletedSuccessfully flag is cleared and the WSearch
    /// service restarted, and the user layer keeps the new hash.
    /// </summary>
    internal class WindowsSearchIndexService : IWindowsSearchIndexService
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly ILayerSettingsService _layerSettingsService;
        private readonly IUserLayerMetadataService _userLayerMetadataService;
        private readonly IWindowsServiceControl _windowsServiceControl;
        private readonly object _mutex = new object();
        /// <summary>
        /// Expected, failed and added layers of the current logon; InitializeSearchIndexService
        /// resets all three.
        /// </summary>
        private int _layerCountConfig;
        private int _layerFailedCount;
        private int _layersCounted;
        /// <summary>
        /// The assignment hash as eight upper-case hex digits, the form compared with the stored
        /// IndexerHash.
        /// </summary>
        private string _assignmentHash;
        /// <summary>
        /// Null until Prepare is called.
        /// </summary>
        private string _userLayerPath;

        public WindowsSearchIndexService(ILayerSettingsService layerSettingsService, IUserLayerMetadataService userLayerMetadataService,
            IWindowsServiceControl windowsServiceControl)
        {
            _layerSettingsService = layerSettingsService;
            _userLayerMetadataService = userLayerMetadataService;
            _windowsServiceControl = windowsServiceControl;
        }

        public void Prepare(string volumePath, IWindowsId user)
        {
            Log.InfoFormat("Search index of {0} kept on the user layer {1}", user.Name, volumePath);
            lock (_mutex)
            {
                _userLayerPath = volumePath;
            }
        }

        public void InitializeSearchIndexService(int layerCount, uint assignmentHash)
        {
            lock (_mutex)
            {
                _layerCountConfig = layerCount;
                _layersCounted = 0;
                _layerFailedCount = 0;
                // Zero-padded hex, so 26 becomes "0000001A"; this string is what Update later
                // stores, so the forms must match for the comparison to succeed.
                _assignmentHash = assignmentHash.ToString("X8");
            }
        }

        public void AddSearchIndexEntriesFromLayer(long layerId, int revisionNumber, long priority)
        {
            lock (_mutex)
            {
                _layersCounted++;
            }
            EvaluateForFinishPhase();
        }

        public void AddToFailedLayerCount()
        {
            lock (_mutex)
            {
                _layerFailedCount++;
            }
            EvaluateForFinishPhase();
        }

        public void FinishBuildingSearchEntryList()
        {
            // Copy the shared fields under the lock, then call the metadata and service-control
            // code outside it, so threads counting layers are not held up.
            string userLayerPath, assignmentHash;
            lock (_mutex)
            {
                userLayerPath = _userLayerPath;
                assignmentHash = _assignmentHash;
            }

            try
            {
                // No user layer, or no metadata for it, leaves the stored hash null.
                var indexerHash = userLayerPath == null ? null : _userLayerMetadataService.Get(userLayerPath)?.IndexerHash;
                // A user layer with no stored hash counts as changed; without a user layer, only
                // ForceSearchSetup can lead past the return.
                var layersChanged = userLayerPath != null && indexerHash != assignmentHash;
                Log.InfoFormat("Search index built over layer set '{0}', the user now has '{1}'", indexerHash, assignmentHash);
                if (!layersChanged && !_layerSettingsService.ForceSearchSetup)
                {
                    return;
                }

                Log.Info("Setting up Windows Search again");
                _layerSettingsService.WindowsSearchSetupComplete = 0;
                if (layersChanged)
                {
                    // The hash is written only when the set changed; a forced setup alone leaves
                    // the metadata untouched.
                    _userLayerMetadataService.Update(userLayerPath, m => m.IndexerHash = assignmentHash);
                }
                // A stopped service is not started here.
                if (_windowsServiceControl.IsServiceRunning(GuestConstants.WindowsSearch))
                {
                    _windowsServiceControl.StopService(GuestConstants.WindowsSearch);
                    _windowsServiceControl.StartService(GuestConstants.WindowsSearch);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the Add calls that reach this method never
                // see them.
                Log.ErrorFormat("Exception while setting up Windows Search: {0}", ex);
            }
        }

        /// <summary>
        /// The list is finished once the layers counted are all the layers that did not fail.
        /// </summary>
        private void EvaluateForFinishPhase()
        {
            bool finished;
            lock (_mutex)
            {
                Log.InfoFormat("Processed search entries of {0} of {1} layers (with {2} failing layers)", _layersCounted,
                    _layerCountConfig - _layerFailedCount, _layerFailedCount);
                // Example: 3 expected and one fails, so the list is done once 2 are counted,
                // whatever order the calls come in; the check is equality, evaluated after each
                // increment.
                finished = _layersCounted == _layerCountConfig - _layerFailedCount;
            }
            if (finished)
            {
                FinishBuildingSearchEntryList();
            }
        }
    }
}
