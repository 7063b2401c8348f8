/*
 * Handles user-layer disk work for the VDI and VDI_Dynamic layering modes. At logon it checks that
 * the O/S disk was reverted, attaches the user disk and configures unirsd and unifltr. It also
 * starts the filter drivers and the deferred and restarted Windows services. At logoff it detaches
 * the disk and gathers diagnostic logs around the detach. The DomainLogon value in the layer
 * settings is shared state: attach needs it to be LogonStartedCleanly and then moves it to
 * LogonStartedPhase2. Failures are recorded as logon errors on the user's data through
 * CreateUserLayerException or the attach/detach service.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using log4net;
using Uni.Core.Contract;
using Uni.Core.Contract.GuestServices;
using Uni.Core.Contract.Results;
using Uni.Core.Contract.Results.Interfaces;
using Uni.Core.Handlers.Exceptions;
using Uni.Core.Interfaces;
using Uni.Core.Resources;
using Uni.Core.ResourceManagement;
using Ralrelia.Guest.Core;
using Ralrelia.Guest.Core.LayerSettings;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.Core.Services.VirtualDisks;
using Ralrelia.Guest.LayeringService.Installers.MachineIdentity;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services {
	/// <summary>
	/// The else branch in StartFilterDrivers covers every mode other than VDI, which here means
	/// VDI_Dynamic.
	/// </summary>
	[SupportedLayeringModes(ElasticLayerMode.VDI, ElasticLayerMode.VDI_Dynamic)]
	public class VdiDynamicLayeringService : DynamicLayeringService {
		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IUniRsdConfigurationService _uniRsdConfiguration;
		private readonly IUserLayerAttachDetachService _userLayerAttachDetach;
		private readonly IUserLayerService _userLayerService;
		private readonly IMachineIdentityService _identityService;
        private readonly IUserLayerProfileCompatService _userLayerProfileCompatService;
        private readonly ILogonInfoService _logonInfoService;
        private readonly IDiagnosticLogfileService _diagnosticLogfileService;
        private readonly IRequestService _requestService;

        /// <summary>
        /// Only the services this class uses directly are kept in fields; the rest go to
        /// DynamicLayeringService and are reached through base members such as FilePassthrough,
        /// LayerSettingsService, UnifltrConfiguration, WindowsServiceControl and UserInfoService.
        /// </summary>
        public VdiDynamicLayeringService(IUniRsdConfigurationService uniRsdConfiguration, IUnifltrConfigurationService unifltrConfiguration,
			IVirtualDiskService virtualDiskService, IFileService filePassthrough, IWindowsServiceControl windowsServiceControl,
			ILayerSettingsService layerSettingsService, IUserInfoService userInfoService, IUserLayerAttachDetachService userLayerAttachDetach,
            IUserLayerService userLayerService, IMachineIdentityService identityService, IRequestService requestService, IUserLayerProfileCompatService userLayerProfileCompatService,
            ILogonInfoService logonInfoService, IDiagnosticLogfileService diagnosticLogfileService, IAltitudeCheckService altitudeCheckService,
            ILogonLogoffCaptureService logonLogoffCaptureService)
			: base(unifltrConfiguration, virtualDiskService, filePassthrough, layerSettingsService, userInfoService, 
                  windowsServiceControl, altitudeCheckService, logonLogoffCaptureService) {
            this._uniRsdConfiguration = uniRsdConfiguration;
			this._userLayerAttachDetach = userLayerAttachDetach;
			this._userLayerService = userLayerService;
			this._identityService = identityService;
			this._requestService = requestService;
            this._userLayerProfileCompatService = userLayerProfileCompatService;
            this._logonInfoService = logonInfoService;
            this._diagnosticLogfileService = diagnosticLogfileService;
			Log.Info("Created VdiDynamicLayeringService");
		}


        /// <summary>
        /// Any failure while creating the folder or writing the file is logged and swallowed, so
        /// the caller carries on as if the exclusions were applied.
        /// </summary>
        protected internal override void ApplyUserExclusions(string[] userExclusions)
        {
            try
            {
                Log.InfoFormat("Applying Obrotro Studio policy exclusions.");

                // The folder is created first so that the write below has a directory to go into.
                if (!FilePassthrough.DirectoryExists("C:\\Program Files\\Ralrelia\\Uniservice\\UserExclusions"))
                {
                    FilePassthrough.CreateDirectory("C:\\Program Files\\Ralrelia\\Uniservice\\UserExclusions");
                }

                FilePassthrough.WriteAllLines("C:\\Program Files\\Ralrelia\\Uniservice\\UserExclusions\\ObrotroStudioPolicyExclusions.txt", userExclusions);
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Unexpected error while applying user exclusions. Details\n{0}", ex);
            }
        }

		/// <summary>
		/// Any attach failure is saved against the user and then treated as having no user volume.
		/// The exception is rethrown only when UPL is installed. In every other case unirsd is
		/// configured and unifltr is pointed at a user-disk label.
		/// </summary>
		protected internal override void AttachUepDisk(IRequestContext context) {
			Log.InfoFormat("Attach user disk for sid '{0}'", context.User.Sid);
			VolumeInfo uepVol = null;
			bool osDiskNotRevertedFailure = false;

			try {
                // Precondition: the logon must have started cleanly, meaning the O/S disk was
                // reverted; any other DomainLogon value refuses to mount the layer.
                if (LayerSettingsService.DomainLogon != (int)DomainLogon.LogonStartedCleanly)
                {
                    Log.Error("Not mounting user layer because O/S disk was not reverted.");
                    ShareInfo shareInfo = _userLayerService.FindShareInfo(context);

                    // The share info may be null or carry no message; in either case the default
                    // resource id is used instead of a custom text.
                    throw CreateUserLayerException<UserLayerOsDiskNotReverted>(
                        shareInfo?.OsDiskNotRevertedMessage, "ULayerUserLayerOsDiskNotRevertedDefaultMessage");
                }

                // The state is advanced before attaching. A second call without DomainLogon being
                // set back to LogonStartedCleanly therefore takes the not-reverted branch above.
                LayerSettingsService.DomainLogon = (int)DomainLogon.LogonStartedPhase2;
                uepVol = _userLayerAttachDetach.OpenAttachUserDiskVdi(context);
            }
			catch (Exception e) {
				Log.ErrorFormat("Caught exception: '{0}' trying to attach a User Layer", e);
				_userLayerAttachDetach.SaveLogonError(context.User, e);
				// Only this error type sends the configuration below to the fixed label path;
				// every other failure continues with a null volume.
				osDiskNotRevertedFailure = e is IApplicationError<UserLayerOsDiskNotReverted>;
				uepVol = null;

				// With UPL installed the failure is fatal, and this throw also skips the unirsd
				// and unifltr configuration below.
				if (_identityService.UplInstalled)
					throw GlobalizedErrorException.Create(ErrorMessageId.UplLoadFailed, new UplLoadFailedCategory(), e);
			}

			// This runs after both a successful attach and a swallowed failure.
			_uniRsdConfiguration.Configure();

			// After a not-reverted failure, all configured volumes are cleared and unifltr is
			// given the fixed label instead of a real user volume.
			if (osDiskNotRevertedFailure) {
				UnifltrConfiguration.ClearConfiguredVolumes();
				UnifltrConfiguration.ConfigureVdiUserDisk("UDiskP1V0R1");
				return;
			}

			// When the attach failed without UPL, uepVol is null, so a null label is passed.
			UnifltrConfiguration.ConfigureVdiUserDisk(uepVol?.Label);
		}

		/// <summary>
		/// Detach errors are logged and rethrown so that ProcessLogoff sees them after its finally
		/// block has gathered diagnostics.
		/// </summary>
		private void DetachUepDisk(IRequestContext context)
        {
			Log.InfoFormat("Detach user disk for sid '{0}'", context.User.Sid);

			try {
				_userLayerAttachDetach.DetachUserDiskVdi(context);
			}
			catch (Exception e) {
				Log.ErrorFormat("DetachUepDisk caught exception: '{0}'", e);
				throw;
			}
		}

		/// <summary>
		/// Each driver start gets a 30000 ms timeout. A driver failure is saved as a
		/// drivers-not-signed logon error, unless one already exists, and is rethrown. Profile
		/// protection and the Windows Search flag are handled only after both drivers are up.
		/// </summary>
		protected internal override void StartFilterDrivers() {
			try {
                // unirsd must be started first; if unifltr loads first, it will fail to start if there are no rules
                WindowsServiceControl.StartService("unirsd", 30000, false);
                WindowsServiceControl.LoadFiltMc("unifltr", 30000);
			}
			catch (Exception e) {
				Log.ErrorFormat("Exception: {0}", e);
				SaveUserServiceLoadError(_requestService.Current.User, e);
				throw;
			}

		    _userLayerProfileCompatService.AddUserProfileProtectionIfExisting(
		        this._requestService.Current.User
		        );

		    try
		    {
		        // In VDI mode the flag is raised from 0 to 1, and in other modes it is cleared
		        // from 1 to 0. Any other value is left as it is, and errors here are logged
		        // without stopping logon.
		        int originalSetting = LayerSettingsService.WindowsSearchSetupComplete;
                Log.InfoFormat("Current value of Windows Search 'SetupCompletedSuccessfully' flag: {0}", originalSetting);
                if (this._identityService.ElasticLayerMode == ElasticLayerMode.VDI)
		        {
		            if (originalSetting == 0)
		            {
		                Log.Info("Setting Windows Search 'SetupCompletedSuccessfully' flag.");
		                LayerSettingsService.WindowsSearchSetupComplete = 1;
		            }
		        }
		        else
		        {
		            if (originalSetting == 1)
		            {
		                Log.Info("Clearing Windows Search 'SetupCompletedSuccessfully' flag.");
		                LayerSettingsService.WindowsSearchSetupComplete = 0;
		            }
		        }
		    }
		    catch (Exception e)
		    {
		        Log.ErrorFormat("Caught exception: '{0}' trying to reset Windows Search 'SetupCompletedSuccessfully' flag.", e);
			}
		}

		/// <summary>
		/// Errors in this method are logged as warnings and do not propagate. Whatever happens,
		/// uniservice is disabled again for local users.
		/// </summary>
		protected internal override void StartCommonDrivers() {
			try {
                // This loop only logs. It warns about deferred services that are already running,
                // skipping the ones listed as acceptable, and names are compared
                // case-insensitively.
                foreach (string serviceName in GuestConstants.UserLayerDeferredServices.Except(GuestConstants.UserLayerDeferredServicesAlreadyRunningOk, StringComparer.OrdinalIgnoreCase)) {
					if (WindowsServiceControl.DoesServiceExist(serviceName) && WindowsServiceControl.IsServiceRunning(serviceName)) {
                        // CamSvc doesn't run when the Windows Store is disabled
                        if (serviceName.Equals("CamSvc",
                                StringComparison.OrdinalIgnoreCase) && this.LayerSettingsService.WindowsStoreDisabled) {
                            Log.Info("Skipping CamSvc running check because the Windows Store is disabled.");
                        } else {
                            Log.WarnFormat("Service '{0}' is already running, which may cause problems for Start Menu and Store App behavior.", serviceName);
                        }
                    }
				}

                // uniservice is set to Manual so it can be started here; the finally block may
                // disable it again.
                WindowsServiceControl.SetStartType("uniservice", ServiceStartMode.Manual);

                // The rethrow below records a logon error first, but the outer catch then swallows
                // it, so it only skips the remaining service steps.
                try {
				    WindowsServiceControl.StartService("uniservice", 30000, false);
                } catch (Exception e) {
				    Log.ErrorFormat("Exception: {0}", e);
					SaveUserServiceLoadError(_requestService.Current.User, e);
					throw;
				}

                // Deferred services are started only if they exist and are not disabled, using a
                // timeout of 0 and true as the last argument; CamSvc is skipped when the Windows
                // Store is disabled.
                foreach (string deferredService in GuestConstants.UserLayerDeferredServices) {
					if (WindowsServiceControl.DoesServiceExist(deferredService) && WindowsServiceControl.GetStartType(deferredService) != ServiceStartMode.Disabled) {
                        // CamSvc doesn't run when the Windows Store is disabled
                        if (deferredService.Equals("CamSvc",
                                StringComparison.OrdinalIgnoreCase) && this.LayerSettingsService.WindowsStoreDisabled) {
                            Log.Info("Skipping start of CamSvc because the Windows Store is disabled.");
                        } else {
                            WindowsServiceControl.StartService(deferredService, 0, true);
                        }
					}
				}

                // Each restart service that exists and is not disabled is stopped with a 30000 ms
                // timeout and then started again.
                foreach (string restartedService in GuestConstants.UserLayerRestartServices) {
					if (WindowsServiceControl.DoesServiceExist(restartedService) && WindowsServiceControl.GetStartType(restartedService) != ServiceStartMode.Disabled) {
						WindowsServiceControl.StopService(restartedService, 30000);
						WindowsServiceControl.StartService(restartedService, 0, true);
					}
				}
			}
			catch (Exception e) {
				Log.WarnFormat("StartCommonDrivers encountered an exception : {0}", e);
			}
			finally {
                // This sits in the finally block so that local users get uniservice disabled even
                // when a start above failed.
                if (_logonInfoService.IsLocalUser(_requestService.Current.User)) {
                    WindowsServiceControl.SetStartType("uniservice", ServiceStartMode.Disabled);
                }
            }
		}

		/// <summary>
		/// The pre-detach logs are taken before the volume rescan and the detach. The finally block
		/// gathers the post-detach logs and leaves both sets even if the detach throws, and that
		/// exception then propagates to the caller.
		/// </summary>
		protected internal override void ProcessLogoff(IRequestContext context) {
            string preDetachLogPath = this._diagnosticLogfileService.CollectPreDetachDiagnosticLogs(context.User);

			Log.InfoFormat("Stop dynamic layering for user {0} ({1})", context.User.Name, context.User.Sid);
			UnifltrConfiguration.RescanVolumes(0);
            
            try {
				DetachUepDisk(context);
            } finally {
				Log.InfoFormat("Dynamic layering has been stopped");
                string postDetachLogPath = this._diagnosticLogfileService.CollectPostDetachDiagnosticLogs(context.User);
                this._diagnosticLogfileService.LeaveDiagnosticLogs(context, postDetachLogPath, preDetachLogPath);
            }
		}

		/// <summary>
		/// An existing logon error, such as one saved during the attach, is kept; a new
		/// drivers-not-signed error is stored only when none is set yet.
		/// </summary>
		private void SaveUserServiceLoadError(IWindowsId windowsId, Exception e)
		{
			IUserData userData = UserInfoService.Get(windowsId);

			if (userData.LogonError == null)
			{
				ApplicationError error = CreateUserLayerException<DriversNotSignedCategory>(
					userData.ShareInfo?.DriversNotSignedMessage, "ULayerUserLayerDriversNotSignedMessage"
					).GetError();
				userData.LogonError = error;
			}
		}

		/// <summary>
		/// The message id is always UserLayerError. A null customMessage uses the given resource
		/// id; otherwise the message is wrapped in a FormattableResource under Arg0, and that
		/// string becomes the category's resource id.
		/// </summary>
		public GlobalizedErrorException<T> CreateUserLayerException<T>(string customMessage, string defaultResourceId)
			where T : UserLayerErrorCategory, new() {
			ErrorMessageId messageId = ErrorMessageId.UserLayerError;

			var category = new T();
			category.MessageResourceId = customMessage == null ? defaultResourceId : new FormattableResource("Arg0", customMessage).ToString();
			return GlobalizedErrorException.Create(messageId, category);
		}
	}
}
