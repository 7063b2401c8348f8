/*
 * Runs a configured capture script when one configured user logs on or off. The script receives
 * the user, both capture durations, a logon/logoff flag and the machine's elastic layer mode. Both
 * public entry points lead into CheckAndStartCapture, which reads its settings fresh on every
 * call. The UserLogonProcessed flag links the two, so a logoff capture runs only after this
 * instance has launched the script for a logon.
 */
using System;
using System.Reflection;
using log4net;
using Uni.Core.Base.Extensions;
using Uni.Core.Contract;
using Uni.Core.Interfaces;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    [Installers.MachineIdentity.SupportedLayeringModes(ElasticLayerMode.ElasticLayers, ElasticLayerMode.ElasticApps)]
    public class LogonLogoffCaptureService : ILogonLogoffCaptureService
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        protected readonly ILayerSettingsService _layerSettingsService;
        protected readonly IFileService _filePassthrough;
        protected readonly IMachineIdentityService _identityService;
        protected readonly IShellRunService _shellRunService;
        /// <summary>
        /// Becomes true after the first script launch and is never cleared here; it is what lets
        /// logoff captures run.
        /// </summary>
        protected bool UserLogonProcessed;

        public LogonLogoffCaptureService(ILayerSettingsService layerSettingsService, IFileService filePassthrough,
                                         IMachineIdentityService identityService, IShellRunService shellRunService)
        {
            _layerSettingsService = layerSettingsService;
            _filePassthrough = filePassthrough;
            _identityService = identityService;
            _shellRunService = shellRunService;
        }

        public void CheckAndStartLogonCapture(IWindowsId windowsId)
        {
            CheckAndStartCapture(windowsId, true);
        }


        public void CheckAndStartLogoffCapture(IWindowsId windowsId)
        {
            CheckAndStartCapture(windowsId, false);
        }

        private void CheckAndStartCapture(IWindowsId windowsId, bool isLogon)
        {
            try
            {
                if (!isLogon && !UserLogonProcessed) return;

                var logonDomainAndUser = _layerSettingsService.LogonCaptureDomainAndUserName;
                if (logonDomainAndUser.IsNullOrEmpty()) return;

                var script = _layerSettingsService.LogonCaptureScriptToRun;
                var logonSeconds = _layerSettingsService.LogonCaptureLogonSeconds;
                var logoffSeconds = _layerSettingsService.LogonCaptureLogoffSeconds;

                // Capture is skipped only when both durations are zero. One non-zero value is
                // enough, and both values are passed to the script either way.
                if (logonSeconds == 0 && logoffSeconds == 0)
                {
                    Log.Info("Logon and Logoff capture times are 0");
                    return;
                }

                if (windowsId.Name.Equals(logonDomainAndUser, StringComparison.OrdinalIgnoreCase) && _filePassthrough.FileExistsAndCanRead(script))
                {
                    var processMsMaxTime = 8000;
                    Log.InfoFormat("{0}-Capture for '{1}', script '{2}'", isLogon ? "Logon" : "Logoff", logonDomainAndUser, script);
                    Log.InfoFormat("{0}-Capture Seconds = {1}", isLogon ? "Logon" : "Logoff", isLogon ? logonSeconds : logoffSeconds);
                    var commandArgs = string.Format("{0} {1} {2} {3} {4}", logonDomainAndUser.Replace('\\', '-'), logonSeconds, logoffSeconds, (isLogon ? "True" : "False"), _identityService.ElasticLayerMode);
                    var shellRunner = _shellRunService.Create(script, commandArgs).LogOutput(true, false);
                    Log.InfoFormat("Launching '{0} {1}'", script, commandArgs);
                    // The wait is capped at 8000 ms, and the flag below is set afterwards without
                    // checking whether the script finished.
                    shellRunner.RunAsync().Wait(processMsMaxTime);
                    Log.InfoFormat("Launch complete");
                    UserLogonProcessed = true;
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Encountered exception : {0}", e);
            }
        }
    }
}
