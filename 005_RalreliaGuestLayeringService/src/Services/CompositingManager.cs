/*
 * Builds each user's set of attached layers and then completes the layering of those layers phase
 * by phase. BeginCompositingUserLayer and BeginCompositingAppLayers attach layers, grant the user
 * access to them and add their configs to the Layers collection of the user data held by the user
 * info service. CompletePhase later reads that same collection, so the begin calls must run first
 * for their layers to be counted. CompletePhase waits for the attach tasks of the layers due in
 * the given phase, configures those disks and logs a results table. At ProvisionBoot it also runs
 * finishing steps. Attach failures are logged and skipped rather than rethrown, so logon continues
 * with whatever layers did load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using log4net;
using Uni.Core.Base;
using Uni.Core.Base.Extensions;
using Uni.Core.Contract;
using Uni.Core.Contract.GuestServices;
using Uni.Core.Handlers.Exceptions;
using Uni.Core.Interfaces;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.LayeringService.Services.Assignments.Interfaces;
using Ralrelia.Guest.LayeringService.Services.Assignments.Layers;

namespace Ralrelia.Guest.LayeringService.Services
{
    public class CompositingManager : ICompositingManager
    {
        private readonly IUserInfoService _userInfoService;
        private readonly ILayerConfigService _layerConfigService;
        private readonly ILayerSettingsService _layerSettings;
        private readonly IFileService _fileService;
        private readonly IUserRestrictionService _restrictionService;
        private readonly IWindowsPassthroughService _windowsPassthrough;
        private readonly IAssignmentDatabase<ElasticLayer> _assignmentDatabase;
        private readonly ITaskUtil _taskUtil;
        private readonly IUserLayerAttachDetachService _userLayerAttachDetach;
        private readonly IWindowsSearchIndexService _windowsSearchIndexService;
        private readonly IMachineIdentityService _identityService;
        private readonly ITaskScheduleService _taskScheduleService;
        private readonly IFontService _fontService;
        private readonly IUserServicesService _userServicesService;
        private readonly IUserLayerProfileCompatService _userLayerProfileCompatService;
        private readonly IUserLogonScriptService _userLogonScriptService;
        private readonly IPerfMonService _perfMonService;
        /// <summary>
        /// Keyed by exception object identity and holding no strong reference to its keys, this
        /// table remembers which attach failures have already been reported. If the same exception
        /// instance comes back from a later WaitUntilReady call, it is skipped instead of being
        /// logged and event-logged again.
        /// </summary>
        private readonly ConditionalWeakTable<Exception, object> _reportedFailures = new ConditionalWeakTable<Exception, object>();

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The "Event." prefix gives event messages a separate logger name from the diagnostic Log,
        /// so log4net configuration can route the two apart.
        /// </summary>
        private static readonly ILog EventLog = LogManager.GetLogger("Event." + MethodBase.GetCurrentMethod().DeclaringType);

        public CompositingManager(IUserInfoService userInfoService, ILayerConfigService layerConfigService, ILayerSettingsService layerSettings, IFileService fileService, IUserRestrictionService restrictionService, IWindowsPassthroughService windowsPassthrough, IAssignmentDatabase<ElasticLayer> assignmentDatabase, ITaskUtil taskUtil,
            IUserLayerAttachDetachService userLayerAttachDetach, IWindowsSearchIndexService windowsSearchIndexService, IMachineIdentityService identityService, ITaskScheduleService taskScheduleService, IFontService fontService, IUserServicesService userServicesService, IUserLayerProfileCompatService userLayerProfileCompatService, IUserLogonScriptService userLogonScriptService, IPerfMonService perfMonService)
        {
            _userInfoService = userInfoService;
            _layerConfigService = layerConfigService;
            _layerSettings = layerSettings;
            _fileService = fileService;
            _restrictionService = restrictionService;
            _windowsPassthrough = windowsPassthrough;
            _assignmentDatabase = assignmentDatabase;
            _taskUtil = taskUtil;
            _userLayerAttachDetach = userLayerAttachDetach;
            _windowsSearchIndexService = windowsSearchIndexService;
            _identityService = identityService;
            _taskScheduleService = taskScheduleService;
            _fontService = fontService;
            _userServicesService = userServicesService;
            _userLayerProfileCompatService = userLayerProfileCompatService;
            _userLogonScriptService = userLogonScriptService;
            _perfMonService = perfMonService;
        }

        /// <summary>
        /// Attaches the user's own layer. Any exception is logged and written to the event log but
        /// is not rethrown, so the caller carries on without the user layer.
        /// </summary>
        public void BeginCompositingUserLayer(IRequestContext context, ElasticLayer userLayer)
        {
            Log.InfoFormat("Beginning compositing user layer: user {0} ({1})", context.User.Name, context.User.Sid);

            try
            {
                var userData = _userInfoService.Get(context.User);

                // The returned config carries the AttachTask that WaitUntilReady later waits on in
                // CompletePhase.
                var layerConfig = _layerConfigService.Attach(userLayer, context);
                _restrictionService.GrantAccess(context.User, layerConfig);

                // Adding to userData.Layers is what makes this layer visible to CompletePhase and
                // to the layer counts used in BeginCompositingAppLayers.
                userData.Layers.TryAdd(layerConfig);
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Error attaching user layer. Continuing anyway: {0}", e);

                EventLog.ErrorFormat(Ralrelia.Guest.LayeringService.Resources.EventLogMessages.LayeringFailure);
            }
        }

        public void BeginCompositingAppLayers(IRequestContext context)
        {
            Log.InfoFormat("Beginning compositing app layers: user {0} ({1})", context.User.Name, context.User.Sid);

            try
            {
                var userData = _userInfoService.Get(context.User);

                // The assignment lookup runs under the config user's identity through
                // context.AsConfigUser.
                var assignments = context.AsConfigUser(() => _assignmentDatabase.GetItemsAssignedTo(context.User));

                // Attach can return null, and those layers are dropped here. They are never
                // granted access or added.
                foreach (var layer in assignments.Select(l => _layerConfigService.Attach(l, context)).Where(i => i != null))
                {
                    _restrictionService.GrantAccess(context.User, layer);
                    userData.Layers.TryAdd(layer);
                }

                // The count passed here is the total now in userData.Layers. It includes a user
                // layer if BeginCompositingUserLayer ran first, not just the assignments.
                if(_identityService.ElasticLayerMode == ElasticLayerMode.Enabled)
                {
                    Log.DebugFormat("Calling InitializeSearchIndexService {0}", assignments.ToDebugString());
                    // The second argument is the hash of the assignment list's debug text, cast to
                    // uint. The same assignment text gives the same value within one process.
                    _windowsSearchIndexService.InitializeSearchIndexService(userData.Layers.Count, (uint)assignments.ToDebugString().GetHashCode());
                    _fontService.InitializeFontService(userData.Layers.Count);
                    _perfMonService.Initialize(userData.Layers.Count);
                }

                // The task schedule service is initialized in every mode, unlike the three
                // services above.
                _taskScheduleService.InitializeTaskScheduleService(userData.Layers.Count);
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Error attaching assigned layers. Continuing anyway: {0}", e);

                EventLog.ErrorFormat(Ralrelia.Guest.LayeringService.Resources.EventLogMessages.LayeringFailure);
            }
        }

        /// <summary>
        /// Completes one compositing phase. Layers whose own phase is later than this one are left
        /// out of the wait and the configuration, and are reported as "Pending".
        /// </summary>
        public void CompletePhase(CompositingPhase phase, IRequestContext context)
        {
            Log.InfoFormat("Completing compositing phase {0} for user {1} ({2})", phase, context.User.Name, context.User.Sid);

            // The full list is kept, ordered by ascending Priority, because the results log
            // reports every layer, including ones not yet due.
            var layerConfigs = _userInfoService.Get(context.User).Layers
                .OrderBy(x => x.Layer.Priority).ToList();

            // For example, at ProvisionBoot, a layer whose CompositingPhase is later than
            // ProvisionBoot is excluded here.
            var targetedLayers = layerConfigs.Where(x => x.Layer.CompositingPhase <= phase).ToList();

            // WaitUntilReady swallows attach failures, so targetedLayers still contains failed
            // layers when passed on for configuration.
            WaitUntilReady(targetedLayers, context);

            Log.InfoFormat("Configuring layers");
            _layerConfigService.ConfigureDisksThatAreReady(targetedLayers, _restrictionService.GetRestrictedSid(context.User));

            LogResultsOfPhase(phase, context.User, layerConfigs);

            if (phase == CompositingPhase.ProvisionBoot)
            {
                _userLayerProfileCompatService.AddUserProfileProtectionIfNew(context.User);
            }

            if (phase == CompositingPhase.ProvisionBoot && _identityService.ElasticLayerMode == ElasticLayerMode.Enabled)
            {
                // These finishing calls are made here only when the user has no layers at all.
                if(layerConfigs.Count == 0)
                {
                    Log.InfoFormat("Calling FinishBuildingSearchEntryList()");
                    _windowsSearchIndexService.FinishBuildingSearchEntryList();
                    Log.InfoFormat("Calling FinishBuildingFontEntryList()");
                    _fontService.FinishBuildingFontEntryList();
                    Log.InfoFormat("Calling RefreshSchedule()");
                    _taskScheduleService.RefreshSchedule();
                    Log.InfoFormat("Calling FinalizePerfMonCounters()");
                    _perfMonService.FinalizePerfMonCounters();
                }

                // In elastic mode at ProvisionBoot, these two calls run whatever the layer count.
                _userServicesService.FinalizeUserServices();
                _userLogonScriptService.RunLogonScriptFromUserLayer(context.User);
            }
        }

        /// <summary>
        /// Writes a per-layer status table to the diagnostic log and a one-line summary to the
        /// event log.
        /// </summary>
        private void LogResultsOfPhase(CompositingPhase phase, IWindowsId windowsId, List<ILayerConfig> layerConfigs)
        {
            var resultInfo = new StringBuilder();

            resultInfo.AppendFormat("Layering Phase {0} Complete", phase).AppendLine();
            resultInfo.AppendLine("---------== Layering Results ==-----------");
            resultInfo.AppendFormat("User: {0} ({1}), Machine: {2}, ULayer: {3}", windowsId.Name, windowsId.Sid, _windowsPassthrough.GetMachineName(), UniAssemblyVersion.Get()).AppendLine();
            resultInfo.AppendLine("Assigned Layers:");
            foreach (ILayerConfig layerConfig in layerConfigs)
            {
                var layer = layerConfig.Layer;
                // Status rule: "Success" if configuration completed. Otherwise "Pending" if the
                // layer's phase is later than the current one, else "ERROR". For example, an
                // unconfigured layer due in the current phase shows "ERROR".
                string resultString = layerConfig.IsConfigurationComplete ? "Success" : layer.CompositingPhase > phase ? "Pending" : "ERROR";
                // Id is printed as 16 lowercase hex digits, zero-padded, and Revision is
                // right-aligned in 2 characters. For example, LayerId 255 prints as
                // 0x00000000000000ff.
                resultInfo.AppendFormat("[{4}] Id: 0x{0:x16}, Revision: {1,2},  Name: {2},  File: {3}", layer.Id.LayerId, layer.Id.RevisionNumber, layer.Name, layer.FileName, resultString).AppendLine();
            }
            resultInfo.Append("------------------------------------------");

            Log.Info(resultInfo);

            // Only fully configured layers are named in the event message. With none configured,
            // the no-layers message is chosen instead.
            var configured = layerConfigs.Where(c => c.IsConfigurationComplete).Select(c => c.Layer.Name).ToList();
            string msg;
            if (configured.Any())
            {
                msg = Ralrelia.Guest.LayeringService.Resources.EventLogMessages.UsersLayerInfo;
            }
            else
            {
                msg = Ralrelia.Guest.LayeringService.Resources.EventLogMessages.UsersLayerInfoNoLayers;
            }

            EventLog.InfoFormat(msg, windowsId.Name, configured.ToStringWithSeparator());
        }

        /// <summary>
        /// Blocks until every given attach task has finished. Only an AggregateException is caught;
        /// any other exception from the wait propagates to CompletePhase.
        /// </summary>
        private void WaitUntilReady(IReadOnlyCollection<ILayerConfig> layerConfigs, IRequestContext context)
        {
            Log.InfoFormat("Waiting for {0} layers to be ready ({1})", layerConfigs.Count, layerConfigs.Select(x => x.Layer.Name).ToStringWithSeparator());

            try
            {
                _taskUtil.WaitAll(layerConfigs.Select(l => l.AttachTask).ToArray());
            }
            catch (AggregateException e)
            {
                foreach (var exception in e.InnerExceptions)
                {
                    // The check and the add run under one lock, so concurrent calls report each
                    // exception instance only once.
                    lock (_reportedFailures)
                    {
                        if (_reportedFailures.TryGetValue(exception, out _))
                        {
                            continue;
                        }
                        _reportedFailures.Add(exception, new object());
                    }
                    // The failing layer is identified from the ILayerConfig stored on the
                    // exception itself, not by matching tasks to configs.
                    var layer = exception.GetData<ILayerConfig>().Layer;

                    Log.ErrorFormat("Could not load disk '{0}', but continuing anyway", layer.FileName);
                    Log.ErrorFormat("Caught exception: '{0}'", exception);

                    // The repository is checked for the layer's temporary filename. A temp file
                    // there leads to a warning instead of a disk error.
                    var tempDiskFilename = _fileService.GetTempFilename(layer.FileName);
                    var repoPath = _layerSettings.ElasticLayerRepositoryPath;

                    // A failed user disk only has its logon error saved for the user. It produces
                    // no event-log error and adds nothing to the failure counts.
                    if (layer.IsUserDisk)
                    {
                        _userLayerAttachDetach.SaveLogonError(context.User, exception);
                    }
                    else if (context.AsAppUser(() => _fileService.FileExistsAndCanRead(Path.Combine(repoPath, tempDiskFilename))))
                    {
                        EventLog.WarnFormat(Ralrelia.Guest.LayeringService.Resources.EventLogMessages.TempLayerRevisionsWarning, layer.Name, layer.Id.RevisionNumber);
                        Log.WarnFormat("The temporary disk created when the layer is being copied from the ELM local repo to the network share was found");
                    }
                    else
                    {
                        if (exception is ApplicationErrorException aex)
                        {
                            EventLog.ErrorFormat(Ralrelia.Guest.LayeringService.Resources.EventLogMessages.LayerRevisionDiskErrorWithAppError, layer.Name, layer.Id.RevisionNumber, aex.GetError());
                        }
                        else
                        {
                            EventLog.ErrorFormat(Ralrelia.Guest.LayeringService.Resources.EventLogMessages.LayerRevisionDiskError, layer.Name, layer.Id.RevisionNumber);
                        }

                        // Failure counts are raised only on this error branch and only in elastic
                        // mode, not for user disks or temp-file warnings.
                        if (_identityService.ElasticLayerMode == ElasticLayerMode.Enabled)
                        {
                            _windowsSearchIndexService.AddToFailedLayerCount();
                            _fontService.AddToFailedLayerCount();
                            _taskScheduleService.AddToFailedLayerCount();
                            _perfMonService.NotifyFailedLayer();
                        }
                    }
                }
            }
        }
    }
}
