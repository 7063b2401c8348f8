/*
 * Supplies the session-host variant of dynamic layering for the modes listed in its attribute. It
 * passes most services to its base class and overrides five hooks. The two driver start hooks and
 * the exclusion hook only log. The logon attach and logoff detach hooks act only when the machine
 * identity reports ElasticLayerMode.SessionOffice365, and just log otherwise. On attach it makes
 * sure the user's layer disk exists, may expand an existing one, then hands the mounted layer to
 * the compositing manager; on logoff it asks the layer config service to detach that layer.
 */
using System;
using System.Reflection;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.Core.Services.VirtualDisks;
using Ralrelia.Guest.LayeringService.Installers.MachineIdentity;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.LayeringService.Services.Assignments.Layers;
using Uni.Core.Contract;
using Uni.Core.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    // ReSharper disable once InconsistentNaming
    [SupportedLayeringModes(ElasticLayerMode.Session, ElasticLayerMode.SessionOffice365, ElasticLayerMode.Persistent)]
    public class SessionDynamicLayeringService : DynamicLayeringService
    {
        static private readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IMachineIdentityService _identityService;
        private readonly IUserLayerAttachDetachService _userLayerAttachDetach;
        private readonly IUserLayerService _userLayerService;
        private readonly ILayerConfigService _layerConfigService;

        /// <summary>
        /// Eight dependencies go to the base class; the four kept here serve only the mode check
        /// and the user layer attach and detach paths.
        /// </summary>
        public SessionDynamicLayeringService(
            IUnifltrConfigurationService unifltrConfiguration,
            IVirtualDiskService virtualDiskService,
            IFileService filePassthrough,
            ILayerSettingsService layerSettingsService,
            IUserInfoService userInfoService,
            IMachineIdentityService identityService,
            IUserLayerAttachDetachService userLayerAttachDetach,
            IUserLayerService userLayerService,
            ILayerConfigService layerConfigService,
            IWindowsServiceControl windowsServiceControl,
            IAltitudeCheckService altitudeCheckService,
            ILogonLogoffCaptureService logonLogoffCaptureService)
            : base(unifltrConfiguration, virtualDiskService, filePassthrough, layerSettingsService, userInfoService, windowsServiceControl,
            altitudeCheckService, logonLogoffCaptureService)
        {
            _identityService = identityService;
            _userLayerAttachDetach = userLayerAttachDetach;
            _userLayerService = userLayerService;
            _layerConfigService = layerConfigService;
            Log.Info("Created SessionDynamicLayeringService");
        }

        protected internal override void ProcessLogoff(IRequestContext context)
        {
            if (_identityService.ElasticLayerMode == ElasticLayerMode.SessionOffice365)
            {
                Log.InfoFormat("ProcessLogoff: Mode is SessionOffice365. Detach user layer for: {0} ({1})", context.User.Name, context.User.Sid);
                try
                {
                    // Errors are logged and rethrown, so the caller sees the failure and the
                    // unmount message below is written only after a detach that returned.
                    _layerConfigService.DetachUserLayer(context);
                }
                catch (Exception e)
                {
                    Log.ErrorFormat("Exception detaching user layer: '{0}'", e);
                    throw;
                }
                Log.InfoFormat("User layer disk unmounted");
            }
            else
            {
                Log.InfoFormat("Will not detach layers for session host");
            }
        }

        /// <summary>
        /// The exclusions are ignored by this class; a log line is the only trace that the value
        /// was set.
        /// </summary>
        protected internal override void ApplyUserExclusions(string[] userExclusions)
        {
            Log.InfoFormat("Obrotro Studio policy exclusions value is set but has no effect in {0} mode", _identityService.ElasticLayerMode);
        }

        protected internal override void AttachUepDisk(IRequestContext context)
        {
            if (_identityService.ElasticLayerMode == ElasticLayerMode.SessionOffice365)
            {
                Log.InfoFormat("Mode is SessionOffice365: Attach user disk for sid '{0}'", context.User.Sid);
                string mountPath;
                try
                {
                    // The result tells whether a disk was just created and where it is mounted;
                    // expansion is considered only for a disk that already existed.
                    var result = _userLayerService.EnsureUserLayerDiskExists(context);
                    if (!result.NewUserLayerCreated)
                    {
                        _userLayerAttachDetach.MaybeExpandUserLayer(context, result);
                    }
                    mountPath = result.MountPath;
                }
                catch (Exception e)
                {
                    // A failure here is logged and saved as the user's logon error instead of
                    // being thrown, and the early return means no user layer is composited for
                    // this logon.
                    Log.ErrorFormat("Caught exception: '{0}' trying to attach a User Layer", e);
                    _userLayerAttachDetach.SaveLogonError(context.User, e);
                    return;
                }
                // Reached only when the try block completed, so mountPath always holds the path
                // from the disk result.
                var userLayer = _userLayerService.InstantiateUserElasticLayer(context.User, mountPath);
                CompositingManager.BeginCompositingUserLayer(context, userLayer);
            }
            else
            {
                Log.InfoFormat("Running on a session host thus there will be no user layer");
            }

        }

        /// <summary>
        /// With an override that only logs, this class starts no filter drivers from this hook; the
        /// same holds for the common drivers below.
        /// </summary>
        protected internal override void StartFilterDrivers()
        {
            Log.InfoFormat("Running on a session host thus the filter drivers are already running");
        }

        protected internal override void StartCommonDrivers()
        {
            Log.InfoFormat("Running on a session host thus the common drivers are already running");
        }
    }
}
