/*
 * Receives logon and logoff notifications, runs the layering service for the current request's
 * user through one shared routine, and lets shutdown wait for logons still being processed. Each
 * logon checks a shutting-down flag and registers a task under a shared read lock.
 * WaitForPendingHandlers sets the flag under the write lock and then waits for the registered
 * tasks, so no logon can register after the wait starts. Logoffs are not tracked, and both
 * handlers catch their own errors and return 0.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Ralrelia.Guest.Core.RegistryDefinitions;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.LayeringService.Interfaces;
using Ralrelia.Guest.LayeringService.Resources;
using Uni.Core.Base;
using Uni.Core.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    public class SessionEventHandler : ISessionEventHandler
    {
        private readonly IDynamicLayeringService _dynamicLayeringService;
        private readonly IUserInfoService _userInfoService;
        private readonly ITaskUtil _taskUtil;
        private readonly IRequestService _requestService;
        private readonly ILogonInfoService _logonInfo;
        private readonly IMachineIdentityService _identityService;
        static private readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        static private readonly log4net.ILog EventLog = log4net.LogManager.GetLogger("Event." + MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Written only by WaitForPendingHandlers under the write lock, and read by OnLogon under
        /// the read lock.
        /// </summary>
        private volatile bool _isShuttingDown;

        // Task tracking for shutdown
        private readonly ReaderWriterLockSlim _shutdownLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Only the keys serve as the set of logons still running; each value is the source that
        /// completes its own key.
        /// </summary>
        private readonly ConcurrentDictionary<Task, TaskCompletionSource<int>> _activeLogonTasks =
            new ConcurrentDictionary<Task, TaskCompletionSource<int>>();
        private readonly IRegistryRoot _registryRoot;
        private readonly IWindowsServiceControl _windowsServiceControl;

        public SessionEventHandler(
            IDynamicLayeringService dynamicLayeringService,
            IUserInfoService userInfoService,
            ITaskUtil taskUtil,
            IRequestService requestService,
            IMachineIdentityService identityService,
            ILogonInfoService logonInfo,
            IRegistryRoot registryRoot,
            IWindowsServiceControl windowsServiceControl)
        {
            _dynamicLayeringService = dynamicLayeringService;
            _userInfoService = userInfoService;
            _taskUtil = taskUtil;
            _requestService = requestService;
            _logonInfo = logonInfo;
            _identityService = identityService;
            _registryRoot = registryRoot;
            _windowsServiceControl = windowsServiceControl;
        }

        public async Task WaitForPendingHandlers()
        {
            // Taking the write lock waits until no logon is between its flag check and its TryAdd,
            // so the snapshot below includes every logon that got past the check.
            using (AcquireShutdownLock(exclusive: true))
            {
                _isShuttingDown = true;
            }

            var tasks = _activeLogonTasks.Select(i => i.Key).ToList();
            if (tasks.Count > 0)
            {
                // A task completes only when its OnLogon call reaches its finally block; an empty
                // snapshot skips the wait.
                await _taskUtil.WhenAll(tasks);
            }
        }

        private IDisposable AcquireShutdownLock(bool exclusive)
        {
            if (!exclusive)
            {
                return new ScopedAction(_shutdownLock.EnterReadLock, _shutdownLock.ExitReadLock);
            }
            else
            {
                return new ScopedAction(_shutdownLock.EnterWriteLock, _shutdownLock.ExitWriteLock);
            }
        }

        //We'll use an enum to distinguish logon events from logoff events
        private enum LogonAction
        {
            LogOn = 0,
            LogOff = 1
        }

        public int OnLogon(IntPtr rpcCall, IntPtr args)
        {
            var logonTask = new TaskCompletionSource<int>();
            Log.Info("Received logon event");

            // The check and the registration must share one read-locked region, or shutdown could
            // set the flag and take its snapshot between them and miss this logon.
            using (AcquireShutdownLock(exclusive: false))
            {
                if (_isShuttingDown)
                {
                    Log.InfoFormat("Canceling logon processing due to service shutdown request");
                    // Cancel logon processing if service is shutting down. This would
                    // potentially block listener shutdown if we ran with it.
                    return 0;
                }

                _activeLogonTasks.TryAdd(logonTask.Task, logonTask);
            }

            // Stays null if HandleCommonWork throws, and common services are then started with a
            // null user.
            IWindowsId user = null;

            try
            {
                user = HandleCommonWork(LogonAction.LogOn, userInfo => _dynamicLayeringService.PerformDynamicLayering(userInfo));
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Caught error trying to layer dynamically: {0}", e);
                EventLog.ErrorFormat(EventLogMessages.LayeringFailure);
            }
            finally
            {
                // Common services are started after every tracked logon, whether layering worked
                // or not. Their own failure is only logged, so the task is still removed and
                // completed.
                try
                {
                    _dynamicLayeringService.StartCommonServices(user);
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("Failed to start common services: {0}", ex);
                }
                // Removing before completing keeps finished tasks out of the dictionary; SetResult
                // is what lets a pending shutdown wait finish.
                _activeLogonTasks.TryRemove(logonTask.Task, out _);
                logonTask.SetResult(0);
            }

            Log.Info("Finished processing logon event");
            return 0;
        }

        public int OnLogoff(IntPtr rpcCall, IntPtr args)
        {
            Log.Info("Received logoff event");
            try
            {
                // Logoffs take neither the shutdown lock nor a slot in the task set, so shutdown
                // does not wait for them.
                HandleCommonWork(LogonAction.LogOff, userInfo => _dynamicLayeringService.StopDynamicLayering(userInfo));
            }
            catch (Exception e)
            {
                Log.ErrorFormat("Caught error trying to stop dynamic layering: {0}", e);
                EventLog.ErrorFormat(EventLogMessages.LayeringFailure);
            }
            Log.Info("Finished processing logoff event");
            return 0;
        }

        /// <summary>
        /// Takes the user from the current request context and returns it. On logon the user is
        /// added to the user info service before layering, and on logoff removed afterwards, so the
        /// entry exists through the layering step. Only elastic layer users get layeringFunc; for
        /// other users, a logoff may trigger the update check instead.
        /// </summary>
        private IWindowsId HandleCommonWork(LogonAction action, Action<IRequestContext> layeringFunc)
        {

            var operationName = action == LogonAction.LogOn ? "logging in" : "logging out";
            var requestContext = _requestService.Current;
            var user = requestContext.User;
            Log.InfoFormat("{2} user {0} ({1})", user.Name, user.Sid, operationName);
            if (action == LogonAction.LogOn)
            {
                _userInfoService.Add(user, new UserData());
            }
            if (_logonInfo.IsElasticLayerUser(user))
            {
                layeringFunc(requestContext);
            }
            else if ((action == LogonAction.LogOff) && _identityService.UplInstalled)
            {
                //need to check if on boot next time wu will run and if so start windows update
                CheckForSystemUpdate();
            }
            if (action == LogonAction.LogOff)
            {
                _userInfoService.Remove(user);
            }

            return user;

        }

        /// <summary>
        /// Opens the Session Manager key for reading. If the key is missing nothing happens, and
        /// only a SystemUpdateOnBoot value of exactly 1 sets the named service to start
        /// automatically.
        /// </summary>
        private void CheckForSystemUpdate()
        {
            using (var key = _registryRoot.LocalMachine.OpenSubKey(
                @"System\CurrentControlSet\Control\Session Manager", RegistryKeyPermissionCheck.ReadSubTree)
                         .As<ISessionManagerKey>(true))
            {
                if (key != null)
                {
                    if (key.SystemUpdateOnBoot == 1)
                    {
                        _windowsServiceControl.SetStartType("uniservice", System.ServiceProcess.ServiceStartMode.Automatic);
                        Log.Info("Setting Uniservice to automatic start because a system update is needed on boot.");
                    }
                }
            }

        }
    }
}
