/*
 * Prepares a freshly mounted user layer. It creates the Etc and Uniservice\PerfCounter directories
 * on the layer, writes an empty perfmon counters file into PerfCounter, and then loads and unloads
 * the hive file at Etc\PUEPTemplate.hive. The directory steps come first because both the file
 * open and the hive path depend on them. The Etc path used for the hive is the value that
 * CreateDirectory returns.
 */
using Microsoft.Win32;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.LayeringService.Installers.MachineIdentity;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.LayeringService.RegistryServices;
using log4net;
using System.IO;
using System.Reflection;
using Uni.Core.Contract;

namespace Ralrelia.Guest.LayeringService.Services
{
    /// <summary>
    /// Prepares a newly created user layer for subsequent updates and/or usage.
    /// Required Directories for a user layer:  "Program Files\Ralrelia\Etc " 
    /// and "Program Files\Ralrelia\Uniservice\PerfCounter " 
    /// </summary>
    [SupportedLayeringModes(new ElasticLayerMode[] { ElasticLayerMode.ElasticLayer })]
    public class UserLayerInitializationService : IUserLayerInitializationService
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        // Temporary key under HKLM that the hive is attached to. The load and the unload must use
        // this same name.
        private const string AttachedHiveKeyName = "UL_Prep";

        private readonly IAdvancedFileService _advancedFileService;
        private readonly IHiveConnector _hiveConnector;

        public UserLayerInitializationService(IAdvancedFileService advancedFileService, IHiveConnector hiveConnector)
        {
            _advancedFileService = advancedFileService;
            _hiveConnector = hiveConnector;
        }

        // systemMntPoint and layerMntPoint are both passed to every CreateDirectory call. The
        // perfmon file path is built only from layerMntPoint.
        public void InitializeLayer(string layerMntPoint, string systemMntPoint)
        {
            // Create Directories
            var etcRalreliaDir = _advancedFileService.CreateDirectory(systemMntPoint, layerMntPoint, @"Program Files\Ralrelia\Etc");
            // Gives "Program Files\Ralrelia\Uniservice\PerfCounter\".
            var uniservicePath = Path.Combine(@"Program Files\Ralrelia\Uniservice", @"PerfCounter\");
            _advancedFileService.CreateDirectory(systemMntPoint, layerMntPoint, uniservicePath);

            // Create an empty file for performance counters to be added to.
            var perfmonFile = Path.Combine(layerMntPoint, uniservicePath, "userlayerperfmoncounters.txt");
            // FileMode.Create truncates any existing file. The stream is disposed right away,
            // which leaves an empty file.
            using (_advancedFileService.Open(perfmonFile, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                Log.DebugFormat("Created an empty perfmon counters file '{0}'", perfmonFile);
            }

            // Setup RSD Hive
            var rsdHive = Path.Combine(etcRalreliaDir, "PUEPTemplate.hive");

            Log.DebugFormat("Creating User Layer Registry: {0}", rsdHive);
            // The key is unloaded immediately after loading, with nothing read or written in
            // between. This keeps it from staying attached under HKLM.
            _hiveConnector.LoadHive(rsdHive, AttachedHiveKeyName, RegistryHive.LocalMachine);
            _hiveConnector.UnloadHive(AttachedHiveKeyName, RegistryHive.LocalMachine);
        }
    }
}
