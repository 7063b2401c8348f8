using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Ralrelia.Guest.LayeringService.Services
{
    internal partial class PerfMonService
    {
        /// <summary>
        /// Lists the counter ini files of a user layer, by the paths they take once the layer is
        /// composited, in the layer's own index file under PerfCounterPath. Failures are logged.
        /// </summary>
        public void CollectUserLayerIniFiles(string path)
        {
            if (_layerSettingsService.PerfMonCountersDisabled)
            {
                return;
            }

            try
            {
                using (MountUepVolume(path))
                {
                    var iniFiles = DirsToSearchForIni.Where(_fileService.DirectoryExists).SelectMany(GetIniFilesDisk)
                        .Where(PerfMonCounterHasDriver).Select(RemoveMountPointPath).ToList();
                    Log.InfoFormat("Found {0} performance counter files in the user layer", iniFiles.Count);
                    _fileService.CreateDirectory(PerfCounterPathUepMount);
                    _fileService.WriteAllLines(UserLayerIniIndexFile, iniFiles);
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Could not collect the performance counters of the user layer {0}. Details: {1}", path, ex);
            }
        }

        /// <summary>
        /// Registers with lodctr every counter ini file that the index files under PerfCounterPath
        /// (one of each layer) list, after clearing the counter numbers its driver's service kept
        /// from the machine the layer was made on.
        /// </summary>
        private void FinalizePerfMonCountersImp()
        {
            var indexFiles = _fileService.DirectoryExists(PerfCounterPath)
                ? _fileService.DirectoryGetFiles(PerfCounterPath, "*.txt", SearchOption.TopDirectoryOnly)
                : new string[0];
            var iniFiles = indexFiles.SelectMany(_fileService.ReadLines)
                .Where(f => !string.IsNullOrWhiteSpace(f) && _fileService.FileExistsAndCanRead(f) && PerfMonCounterHasDriver(f))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            Log.InfoFormat("Registering {0} performance counter files", iniFiles.Count);

            foreach (var iniFile in iniFiles)
            {
                var driver = _fileService.ReadLines(iniFile).Select(l => l.Split('='))
                    .Where(p => p.Length == 2 && p[0].Trim().Equals("drivername", StringComparison.OrdinalIgnoreCase))
                    .Select(p => p[1].Trim()).FirstOrDefault();
                if (string.IsNullOrEmpty(driver) || KeysToSkip.Contains(driver))
                {
                    Log.InfoFormat("Skipping the performance counter {0} ({1})", iniFile, driver);
                    continue;
                }

                using (var key = _registryRoot.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{driver}\Performance", RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    foreach (var name in ServiceRegVal2Del)
                    {
                        key?.DeleteValue(name, false);
                    }
                }

                RegisterIniFile(iniFile);
            }
        }
    }
}
