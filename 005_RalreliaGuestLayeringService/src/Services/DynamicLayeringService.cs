/*
 * Base class that drives user layering at logon and logoff, with the driver-specific steps left
 * abstract for subclasses. PerformDynamicLayering runs the logon sequence: start logon capture,
 * signal restriction, apply user exclusions, attach the UEP disk, begin compositing app layers,
 * start the filter drivers, and complete the UserLogon compositing phase. StopDynamicLayering
 * starts logoff capture before the subclass's logoff step. StartCommonServices verifies the
 * altitude before starting the common drivers. StartSCCMService starts the CcmExec service on a
 * background task when no skip condition applies.
 */
using System;
using System.Linq;
using log4net;
using System.Reflection;
using System.Threading.Tasks;
using Uni.Core.Contract.GuestServices;
using Uni.Core.Contract.Results;
using Uni.Core.Handlers.Exceptions;
using Uni.Core.Adapters.ioc.Castle.Facilities.PropertyInjection;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.Core.Services.VirtualDisks;
using Ralrelia.Guest.LayeringService.Interfaces;
using Uni.Core.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    public abstract class DynamicLayeringService : IDynamicLayeringService
    {
        protected readonly IVirtualDiskService VirtualDiskService;
        protected readonly IUnifltrConfigurationService UnifltrConfiguration;
        protected readonly IFileService FilePassthrough;
        protected readonly IUserInfoService UserInfoService;
        protected readonly ILayerSettingsService LayerSettingsService;
        protected readonly IWindowsServiceControl WindowsServiceControl;
        protected readonly IAltitudeCheckService AltitudeCheckService;
        protected readonly ILogonLogoffCaptureService LogonLogoffCaptureService;

        /// <summary>
        /// CompositingManager and RestrictionService are set by property injection, not by the
        /// constructor. They stay null until they are set, and PerformDynamicLayering needs both.
        /// </summary>
        [Injected]
        public ICompositingManager CompositingManager { get; set; }

        [Injected]
        public IUserRestrictionService RestrictionService { get; set; }

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected DynamicLayeringService(IUnifltrConfigurationService unifltrConfiguration,
                                         IVirtualDiskService virtualDiskService,
                                         IFileService filePassthrough,
                                         ILayerSettingsService layerSettingsService,
                                         IUserInfoService userInfoService,
                                         IWindowsServiceControl windowsServiceControl,
                                         IAltitudeCheckService altitudeCheckService,
                                         ILogonLogoffCaptureService logonLogoffCaptureService)
        {
            UnifltrConfiguration = unifltrConfiguration;

            VirtualDiskService = virtualDiskService;
            FilePassthrough = filePassthrough;
            LayerSettingsService = layerSettingsService;
            UserInfoService = userInfoService;
            WindowsServiceControl = windowsServiceControl;
            AltitudeCheckService = altitudeCheckService;
            LogonLogoffCaptureService = logonLogoffCaptureService;
        }

        /// <summary>
        /// Clearing happens once, gated by a persisted flag in the layer settings.
        /// </summary>
        public void ClearVolumesIfNeeded()
        {
            if (!LayerSettingsService.HaveVolumesBeenCleared())
            {
                ClearVolumes();
            }
        }

        private void ClearVolumes()
        {
            UnifltrConfiguration.ClearConfiguredVolumes();
            UnifltrConfiguration.ClearAllRestrictedUsers();
            // The flag is set only after both clears succeed, so if either throws, clearing is
            // tried again on the next call.
            LayerSettingsService.SetClearedVolumesState(true);
            Log.Info("Cleared the configured volumes");
        }

        /// <summary>
        /// Order matters: exclusions are applied before the disk is attached, and compositing
        /// begins before the filter drivers start. A UPL load failure ends logon processing early,
        /// skipping compositing and the drivers. Any other exception from the attach step
        /// propagates to the caller.
        /// </summary>
        public void PerformDynamicLayering(IRequestContext context)
        {
            Log.InfoFormat("Logging in user {0} ({1})", context.User.Name, context.User.Sid);
            LogonLogoffCaptureService.CheckAndStartLogonCapture(context.User);

            // alert any orchestration that user exclusions are starting
            RestrictionService.Restrict(context.User);

            try
            {
                var userExclusions = LayerSettingsService.UserExclusions;
                // An empty list skips the subclass call. Any exception here, including one from
                // reading the setting, is logged, and logon continues without exclusions.
                if (userExclusions.Length > 0)
                {
                    ApplyUserExclusions(userExclusions);
                }
                else
                {
                    Log.InfoFormat("UserExclusions not found");
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat(
                    "Unexpected error while applying user exclusions. Will continue without exclusions. Details:\n{0}", e);
            }

            try
            {
                AttachUepDisk(context);
            }
            catch (GlobalizedErrorException<UplLoadFailedCategory> error)
            {
                // warn and keep going
                Log.Error("Failed to attach User Personalization Layer (UPL), " + error.GetBaseException().Message);
                return;
            }

            // do this here before the AppLayers are added to unifltr
            CompositingManager.BeginCompositingAppLayers(context);

            StartFilterDrivers();

            CompositingManager.CompletePhase(CompositingPhase.UserLogon, context);
        }

        /// <summary>
        /// An altitude error is recorded and does not stop the common drivers from starting after
        /// the catches.
        /// </summary>
        public void StartCommonServices(IWindowsId windowsId)
        {
            //Verify altitude
            try
            {
                AltitudeCheckService.VerifyAltitude();
            }
            catch (GlobalizedErrorException<AltitudeCheckErrorCategory> error)
            {
                // The altitude error becomes the user's logon error only when a user is given and
                // no logon error is already recorded, so the first error is kept. Without a user,
                // the error is dropped.
                if (windowsId != null)
                {
                    var userData = UserInfoService.Get(windowsId);
                    if (userData.LogonError == null)
                        userData.LogonError = error.GetError();
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Unexpected altitude verification failure: {0}", e);
            }

            StartCommonDrivers();
        }

        /// <summary>
        /// Logoff capture starts before the subclass's logoff processing runs.
        /// </summary>
        public void StopDynamicLayering(IRequestContext context)
        {
            LogonLogoffCaptureService.CheckAndStartLogoffCapture(context.User);

            // Logoff with user context
            ProcessLogoff(context);
        }

        /// <summary>
        /// Skip checks run in this order: image preparation flagged in the INI file (an exact
        /// whole-line match, ignoring case), the marker file present, auto-start disabled in
        /// settings, then CcmExec missing or set to Disabled. The start call runs on a thread-pool
        /// task and is awaited. Every exception is logged and not rethrown, so the returned task
        /// completes normally.
        /// </summary>
        public async Task StartSCCMService()
        {
            try
            {
                // Temporary hack to make MCS image preparation succeed
                if (FilePassthrough.FileExistsAndCanRead(@"C:\Program Files\Obrotro\PvsVm\Service\PersistedData\PvsVm\CTXSOSID.INI"))
                {
                    var ctxConfig = FilePassthrough.ReadAllLines(@"C:\Program Files\Obrotro\PvsVm\Service\PersistedData\PvsVm\CTXSOSID.INI");
                    if (ctxConfig.Any(x => x.Equals(@"DoImagePreparation=True", StringComparison.OrdinalIgnoreCase)))
                    {
                        Log.Info("StartSCCMService has detected MCS image prep is active");
                        return;
                    }
                }

                // Temporary hack to make automated MCS connector operation succeed
                if (FilePassthrough.FileExistsAndCanRead(@"C:\Windows\setup\scripts\kmsdir\Shutdown_published_Image.txt"))
                {
                    Log.Info("StartSCCMService has detected this is a MCS connector startup of the image to prepare for a snapshot.");
                    return;
                }

                // The setting and the service state are logged before any skip decision is made.
                Log.Info(string.Format("SCCMServiceAutoStartDisabled={0}", LayerSettingsService.SccmServiceAutoStartDisabled));
                var serviceExists = WindowsServiceControl.DoesServiceExist("CcmExec");
                Log.Info(string.Format("DoesServiceExist({0})={1}", "CcmExec", serviceExists));
                if (serviceExists)
                {
                    Log.Info(string.Format("GetStartType({0})={1}", "CcmExec", WindowsServiceControl.GetStartType("CcmExec")));
                    Log.Info(string.Format("IsServiceRunning={0}", WindowsServiceControl.IsServiceRunning("CcmExec")));
                }

                if (LayerSettingsService.SccmServiceAutoStartDisabled)
                {
                    Log.Info("Starting the SCCM service is disabled in the registry, skipping");
                    return;
                }

                // The || short-circuits, so GetStartType is not called for a service that does not
                // exist.
                if (!serviceExists || WindowsServiceControl.GetStartType("CcmExec") == System.ServiceProcess.ServiceStartMode.Disabled)
                {
                    Log.Info("SCCM service is not found or disabled, skipping");
                    return;
                }

                Log.Info("Attempting to start CcmExec service.");
                await Task.Run(() =>
                               {
                                   WindowsServiceControl.StartService("CcmExec", 0, false);
                               });
                Log.Info("Started CcmExec service.");
            }
            catch (Exception e)
            {
                Log.Error(string.Format("An exception while attempting to start SCCM service. {0}", e));
            }
        }

        /// <summary>
        /// This function is called while attaching the user layer to perform driver specific
        /// initialization of layer
        /// </summary>
        protected internal abstract void AttachUepDisk(IRequestContext context);

        /// <summary>
        /// This function is called while attaching the user layer to perform driver specific
        /// layer setting
        /// </summary>
        /// <param name="userExclusions"></param>
        protected internal abstract void ApplyUserExclusions(String[] userExclusions);

        protected internal abstract void ProcessLogoff(IRequestContext context);

        protected internal abstract void StartFilterDrivers();

        protected internal abstract void StartCommonDrivers();
    }
}
