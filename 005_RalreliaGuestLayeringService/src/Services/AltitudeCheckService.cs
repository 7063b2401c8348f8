/*
 * Checks that the Frxdrvvt filter driver, when it is installed and not disabled, is registered at
 * the single altitude this service requires, and fails with a globalized error otherwise.
 * VerifyAltitude delegates to FsLogixChecker, which reads the driver's service key under the local
 * machine hive through the registry wrapper. A missing key, a missing start value, a disabled
 * driver and a missing altitude all pass without error.
 */
using Microsoft.Win32;
using System.ServiceProcess;
using Uni.Core.Base;
using Uni.Core.Base.Extensions;
using Uni.Core.Contract.Results;
using Uni.Core.Handlers.Exceptions;
using Uni.Core.Interfaces;
using Uni.Core.Resources;
using Ralrelia.Guest.Core.RegistryDefinitions;
using Ralrelia.Guest.Core.Services;


using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    public class AltitudeCheckService : IAltitudeCheckService
    {
        private static readonly log4net.ILog EventLog = log4net.LogManager.GetLogger("Event." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private const int FsLogixAltitudeNeeded = 138010;
        private readonly ILayerSettingsService _settingsService;
        private readonly IRegistryRoot _registryRoot;

        public AltitudeCheckService(ILayerSettingsService settingsService, IRegistryRoot registryRoot)
        {
            _settingsService = settingsService;
            _registryRoot = registryRoot;
        }

        public void VerifyAltitude()
        {
            FsLogixChecker();
        }

        //If Frxdrvvt (FslLogix filter driver) is present and not disabled check the driver's altitude
        //Fatal error if the altitude is incorrect
        private void FsLogixChecker()
        {
            // The key is opened read-only and wrapped as a typed IFilterDriver view; the
            // null-conditional reads below cover a subkey that is not present.
            using (var key = _registryRoot.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\Frxdrvvt",
                 RegistryKeyPermissionCheck.ReadSubTree).As<IFilterDriver>(true))
            {
                var start = key?.Start;
                if (start.HasValue && start.Value != ServiceStartMode.Disabled)
                {
                    Log.InfoFormat("FsLogix filter 'Frxdrvvt' is present and not disabled({0}); checking altitude", start.Value);

                    var altitude = key?.Instances?.GetValueOrDefault("Frxdrvvt")?.Altitude;
                    if (altitude != null)
                    {
                        if (altitude != FsLogixAltitudeNeeded)
                        {
                            // An empty repository path from the studio settings selects the App
                            // Layering context; any other value selects the User Personalization
                            // Layer context.
                            var context = _settingsService.LayerRepositoryPathFromStudio.IsNullOrEmpty()
                                ? "App Layering"
                                : "User Personalization Layer";
                            // The mismatch, with the altitude found and the one required, is
                            // written to the event log before throwing, so it is recorded even if
                            // the caller does not report the exception.
                            EventLog.ErrorFormat(Resources.EventLogMessages.FsLogixIncorrectAltitude, context, altitude, FsLogixAltitudeNeeded);
                            throw GlobalizedErrorException.Create(
                                ErrorMessageId.JAVAC_AltitudeCheck_error_message,
                                new AltitudeCheckErrorCategory { Context = context });
                        }
                    }
                }
            }
        }
    }
}
