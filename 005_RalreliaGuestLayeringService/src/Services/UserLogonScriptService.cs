/*
 * Runs a privileged logon batch script from a fixed Uniservice path when it exists and the given
 * user is an administrator, writing the script's standard output and error to a log file beside
 * it. RunLogonScriptFromUserLayer is async void, so callers cannot await it or observe its
 * failures, and every exception is caught and logged inside.
 */
using System;
using System.IO;
using Uni.Core.Interfaces;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    public class UserLogonScriptService : IUserLogonScriptService
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);
        private readonly IFileService _fileService;
        private readonly IShellRunService _shellRunService;
        private readonly ILogonInfoService _logonInfoService;
        private const string PrivilegedLogonScript = @"C:\Program Files\Ralrelia\Uniservice\UserScripts\PrivilegedLogon.cmd";
        private const string PrivilegedLogonLog = @"C:\Program Files\Ralrelia\Uniservice\UserScripts\PrivilegedLogon.log";

        public UserLogonScriptService(IFileService fileService, IShellRunService shellRunService, ILogonInfoService logonInfoService)
        {
            _fileService = fileService;
            _shellRunService = shellRunService;
            _logonInfoService = logonInfoService;
        }

        public async void RunLogonScriptFromUserLayer(IWindowsId windowsId)
        {
            try
            {
                if (!_fileService.FileExistsAndCanRead(PrivilegedLogonScript))
                {
                    Log.Debug($"User logon script is not found. Exiting.");
                    return;
                }

                // The script is checked before admin rights, so the admin lookup is skipped when
                // no script exists.
                if (!_logonInfoService.IsAdminUser(windowsId))
                {
                    Log.Info($"Current user is not an administrator and can't run logon script. Exiting.");
                    return;
                }

                Log.Info($"User logon script found. Executing.");
                
                // The using block encloses the await, so the writer stays open while the script
                // runs; stdout and stderr lines are interleaved in the one file.
                using (StreamWriter log = _fileService.CreateText(PrivilegedLogonLog))
                {
                    IShellRunner runner = _shellRunService.Create(PrivilegedLogonScript, "");
                    runner.HandleStdOut(s => { log.WriteLine(s); });
                    runner.HandleStdErr(s => { log.WriteLine(s); });
                    await runner.RunAsync();
                    if (!runner.Ran)
                    {
                        Log.ErrorFormat("Error while trying to run {0}", PrivilegedLogonScript);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Caught exception while running user logon script. Details {0}", ex);
            }
        }
    }
}
