/*
 * After a user layer is mounted, loads a registry hive file from Program Files on the drive that
 * holds Program Files, under HKLM\Office365_Prep, and unloads it straight away. None of
 * ProcessUserLayer's parameters are used; the hive path comes only from the environment.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Uni.Core.Interfaces;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.LayeringService.Installers.MachineIdentity;
using Ralrelia.Guest.LayeringService.RegistryServices;
using log4net;
using Uni.Core.Contract;

namespace Ralrelia.Guest.LayeringService.Services
{
    [SupportedLayeringModes(ElasticLayerMode.SuspendedAfterInitialCommit)]
    public class Office365LayerPostMountService : IUserLayerPostMountService
    {
        /// <summary>
        /// Temporary key name under HKLM; LoadHive and UnloadHive must use the same name so the
        /// unload targets the loaded hive.
        /// </summary>
        private const string AttachedHiveKeyName = "Office365_Prep";
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        private readonly IHiveConnector _hiveConnector;
        private readonly IEnvironment _environment;

        public Office365LayerPostMountService(IHiveConnector hiveConnector, IEnvironment environment)
        {
            _hiveConnector = hiveConnector;
            _environment = environment;
        }

        public void ProcessUserLayer(string volumePath, IRequestContext context, bool newUserLayerCreated = false,
            bool repairRequested = false)
        {
            // Builds the path from the root of the ProgramFiles drive. Example: "C:\Program
            // Files\Ralrelia\Etc\PUEPTemplate.hive".
            var registryHivePath =
                Path.Combine(
                    Path.GetPathRoot(_environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)),
                    @"Program Files\Ralrelia\Etc",
                    "PUEPTemplate.hive");

            Log.InfoFormat("Creating Office365 Layer Registry: {0}", registryHivePath);

            // Load and unload run back to back with nothing in between. If LoadHive throws, the
            // unload is not attempted and the exception reaches the caller.
            _hiveConnector.LoadHive(registryHivePath, AttachedHiveKeyName, RegistryHive.LocalMachine);
            _hiveConnector.UnloadHive(AttachedHiveKeyName, RegistryHive.LocalMachine);
        }
    }
}
