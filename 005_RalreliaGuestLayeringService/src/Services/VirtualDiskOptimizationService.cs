/*
 * Prepares the defragsvc service and runs PowerShell's Optimize-Volume on each volume of a virtual
 * disk. CheckPrerequisites reports whether defragsvc can be used, starting it when it is stopped,
 * and OptimizeVolumes does the optimization. Both methods report failure by returning false rather
 * than throwing.
 */
using System;
using System.Reflection;
using System.ServiceProcess;
using log4net;
using Uni.Core.Interfaces;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.Core.Services.VirtualDisks;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    public class VirtualDiskOptimizationService : IVirtualDiskOptimizationService
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IShellRunService _shellRunService;
        private readonly IWindowsServiceControl _windowsServiceControl;

        public VirtualDiskOptimizationService(IShellRunService shellRunService, IWindowsServiceControl windowsServiceControl)
        {
            _shellRunService = shellRunService;
            _windowsServiceControl = windowsServiceControl;
        }

        /// <summary>
        /// A disabled service returns false without any start attempt. A stopped one is started
        /// with a 30000 ms timeout, and if that start throws the method returns false.
        /// </summary>
        public bool CheckPrerequisites()
        {
            if (_windowsServiceControl.GetStartType("defragsvc") == ServiceStartMode.Disabled)
            {
                Log.Warn("The defragsvc service is disabled. The user layer compaction will be skipped.");
                return false;
            }

            if (!_windowsServiceControl.IsServiceRunning("defragsvc"))
            {
                try
                {
                    Log.Info("The defragsvc service is not running. Attempting to start it.");
                    _windowsServiceControl.StartService("defragsvc", 30000);
                }
                catch (Exception e)
                {
                    Log.ErrorFormat("The defragsvc service failed to start. Details {0}.", e);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Processing stops at the first volume whose PowerShell run exits non-zero, so later
        /// volumes are left untouched. Any exception also yields false, and a disk with no volumes
        /// yields true.
        /// </summary>
        public bool OptimizeVolumes(IVirtualDisk disk)
        {
            try
            {
                foreach (var volume in disk.GetVolumes())
                {
                    // Each backslash is doubled before the path is placed in the command text, so
                    // a path such as C:\Mount\ becomes C:\\Mount\\.
                    var path = volume.Path.Replace("\\", "\\\\");

                    Log.InfoFormat("Beginning volume optimization for the volume: {0}", volume.Path);
                    // The path is wrapped in escaped quotes inside the -command string so spaces
                    // survive, and WaitForExit(true) makes the exit code and output available for
                    // the check below.
                    var result = _shellRunService.Create(
                        "Powershell",
                        "-command \"Optimize-Volume -Defrag -Analyze -SlabConsolidate -Retrim -Path \\\"{0}\\\"\"", path
                    ).WaitForExit(true).Run();

                    if (result.ExitCode != 0)
                    {
                        Log.ErrorFormat("The error occurred when trying to optimize volumes. Exit code {0}. StdOut \"{1}\". StdErr \"{2}\".",
                        result.ExitCode, string.Join("\n", result.StdOut), string.Join("\n", result.StdErr));
                        return false;
                    }
                    Log.InfoFormat("Completed volume optimization for the volume: {0}", volume.Path);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
            return true;
        }
    }
}
