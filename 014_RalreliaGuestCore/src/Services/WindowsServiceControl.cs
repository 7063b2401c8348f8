/*
 * Controls Windows services and minifilter drivers. Status checks, start and stop use
 * ServiceController, while creating a service and reading or changing its start type go through
 * service control manager calls in INativeMethods. Start and stop optionally block until the
 * service reaches the target status. Filters are loaded by running fltmc as a child process.
 * Native handles and buffers are released in finally or using blocks.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Uni.Core.Base.Extensions;
using Ralrelia.Guest.Core.Services.Interfaces;

namespace Ralrelia.Guest.Core.Services
{
    public class WindowsServiceControl : IWindowsServiceControl
    {
        private readonly log4net.ILog _log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly INativeMethods _nativeMethods;
        /// <summary>
        /// When this name is given, CreateService passes null as the account, which is the Win32
        /// form for running as LocalSystem.
        /// </summary>
        private const string NameLocalSystem = "LocalSystem";

        public WindowsServiceControl(INativeMethods nativeMethods)
        {
            _nativeMethods = nativeMethods;
        }

        public bool IsServiceRunning(string serviceName)
        {
            using (var windowsService = new ServiceController(serviceName))
            {
                // Only Running counts; StartPending or StopPending return false.
                return windowsService.Status == ServiceControllerStatus.Running;
            }
        }

        public bool DoesServiceExist(string serviceName)
        {
            // Compares against every installed service's name, ignoring case under the current
            // culture; display names are not checked.
            return ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals(serviceName, StringComparison.CurrentCultureIgnoreCase));
        }

        public void CreateService(string serviceName, string displayName, string imagePath, uint serviceType, uint startType, uint errorControl, string objectName)
        {
            var scManagerHandle = _nativeMethods.OpenSCManager(null, null, ScManagerAccessRights.AllAccess);
            if (scManagerHandle == IntPtr.Zero)
            {
                NativeMethodLogger.LogWin32ErrorAndThrow(_nativeMethods.GetLastWin32Error(), "Error creating service '{0}' imagepath '{1}'", serviceName, imagePath);
            }

            try
            {
                // Desired access is 0 because the returned handle is only closed; no load-order
                // group, dependencies or password are set.
                var newHandle = _nativeMethods.CreateService(scManagerHandle, serviceName, displayName, 0, serviceType, startType, errorControl, imagePath, null, IntPtr.Zero, null, objectName == NameLocalSystem ? null : objectName,
                                                             null);

                if (newHandle != IntPtr.Zero)
                {
                    _nativeMethods.CloseServiceHandle(newHandle);
                }
                else
                {
                    var lastErr = _nativeMethods.GetLastWin32Error();
                    // A service that already exists counts as success, so repeated calls with the
                    // same name do not fail; other errors are reported with the last Win32 error.
                    if (lastErr != (int)NativeMethodConstants.ERROR_SERVICE_EXISTS)
                    {
                        NativeMethodLogger.LogWin32ErrorAndThrow(lastErr, "Error creating service '{0}' imagepath '{1}'", serviceName, imagePath);
                    }
                }
            }
            finally
            {
                _nativeMethods.CloseServiceHandle(scManagerHandle);
            }
        }

        public void SetStartType(string serviceName, ServiceStartMode type)
        {
            using (var controller = new ServiceController(serviceName))
            {
                // SERVICE_NO_CHANGE for service type and error control, plus nulls for the
                // strings, leave everything but the start type as it is; ServiceStartMode values
                // are cast directly to the Win32 start type codes.
                var result = _nativeMethods.ChangeServiceConfig(controller.ServiceHandle.DangerousGetHandle(), NativeMethodConstants.SERVICE_NO_CHANGE, (uint)type, NativeMethodConstants.SERVICE_NO_CHANGE, null, null,
                                                                IntPtr.Zero, null, null, null, null);

                if (result != 0)
                {
                    NativeMethodLogger.LogWin32ErrorAndThrow(result, "Error setting service '{0}' start type to '{1}'", serviceName, type);
                }
            }
        }

        public ServiceStartMode GetStartType(string serviceName)
        {
            var result = ServiceStartMode.Disabled;
            using (var controller = new ServiceController(serviceName))
            {
                var bytesAllocated = 0;
                // The first call passes no buffer and size 0 to learn the needed size in
                // bytesAllocated; it counts as a failure only if no size was reported.
                var success = _nativeMethods.QueryServiceConfig(controller.ServiceHandle.DangerousGetHandle(), IntPtr.Zero, 0, ref bytesAllocated);

                if (success == 0 && bytesAllocated == 0)
                {
                    NativeMethodLogger.LogWin32ErrorAndThrow(success, "Error getting service '" + serviceName + "' start type.");
                    throw new Win32Exception(_nativeMethods.GetLastWin32Error());
                }

                // Allocated with the size from the first call and freed in finally, even if the
                // second query or the marshalling throws.
                var configBlock = Marshal.AllocCoTaskMem(bytesAllocated);
                try
                {
                    success = _nativeMethods.QueryServiceConfig(controller.ServiceHandle.DangerousGetHandle(), configBlock, bytesAllocated, ref bytesAllocated);
                    if (success == 0)
                    {
                        NativeMethodLogger.LogWin32ErrorAndThrow(success, "Error getting service '" + serviceName + "' start type.");
                        throw new Win32Exception(_nativeMethods.GetLastWin32Error());
                    }

                    var config = (NativeServiceConfigInfo)Marshal.PtrToStructure(configBlock, typeof(NativeServiceConfigInfo));
                    // StartType in the config block is the Win32 start type code, cast straight
                    // back to ServiceStartMode.
                    result = (ServiceStartMode)config.StartType;
                }
                finally
                {
                    Marshal.FreeCoTaskMem(configBlock);
                }
            }

            return result;
        }

        public void StartService(string serviceName, int timeoutMilliseconds = 30000, bool noThrow = false)
        {
            using (var controller = new ServiceController(serviceName))
            {
                try
                {
                    // Start is skipped for Running and StartPending, so a service that is already
                    // starting is only waited on.
                    if (!controller.Status.Equals(ServiceControllerStatus.Running) && !controller.Status.Equals(ServiceControllerStatus.StartPending))
                    {
                        _log.InfoFormat("Starting '{0}' service, {1}waiting for status", serviceName, timeoutMilliseconds == 0 ? "not " : "");
                        controller.Start();
                    }
                    else
                    {
                        _log.InfoFormat("Service '{0}' {1}", serviceName, controller.Status.Equals(ServiceControllerStatus.Running) ? "already running" : "start pending");
                    }

                    // A timeout of 0 or less returns without waiting; WaitForStatus throws
                    // System.ServiceProcess.TimeoutException if the status is not reached in time.
                    if (timeoutMilliseconds > 0)
                    {
                        controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(timeoutMilliseconds));
                    }
                }
                catch (Exception ex)
                {
                    var lastWin32Error = _nativeMethods.GetLastWin32Error();
                    // Collects the native error codes from every Win32Exception in the exception
                    // chain, plus the last Win32 error. A match on ERROR_SERVICE_ALREADY_RUNNING,
                    // e.g. when another caller started the service between the status check and
                    // Start, is logged as information instead of an error.
                    if(ex.EnumerateChain().OfType<Win32Exception>().Select(x => x.NativeErrorCode).Concat(new[]{lastWin32Error}).Contains(NativeMethodConstants.ERROR_SERVICE_ALREADY_RUNNING)) {
                        _log.InfoFormat("Service '{0}' had already been started", serviceName);
                    } else {
                        _log.ErrorFormat("Encountered error starting service '{0}' : {1}", serviceName, ex.GetBaseException().Message);
                    }

                    // The rethrow depends only on noThrow, so even the already-running case throws
                    // unless noThrow is true.
                    if (!noThrow) 
                    {
                        throw;
                    }
                }
            }
        }

        public void StopService(string serviceName, int timeoutMilliseconds = 30000)
        {
            using (var controller = new ServiceController(serviceName))
            {
                try
                {
                    // StopPending and every other non-Stopped state still call Stop.
                    if (controller.Status != ServiceControllerStatus.Stopped)
                    {
                        _log.InfoFormat("Stopping '{0}' service, {1}waiting for status", serviceName, timeoutMilliseconds == 0 ? "not " : "");
                        controller.Stop();

                        if (timeoutMilliseconds > 0)
                        {
                            controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(timeoutMilliseconds));
                        }
                    }
                    else
                    {
                        _log.InfoFormat("Service '{0}' already stopped", serviceName);
                    }
                }
                catch (Exception ex)
                {
                    _log.ErrorFormat(string.Format("Encountered error stopping service '{0}' : {1}", serviceName, ex));
                    throw;
                }
            }
        }

        public void LoadFiltMc(string filterName, int timeoutMilliseconds = 30000)
        {
            // A filter whose service already reports Running is not loaded again.
            if (IsServiceRunning(filterName))
            {
                _log.InfoFormat("Filter '{0}' already running, skipping load", filterName);
                return;
            }

            try
            {
                // Quotes are stripped from the name so it stays a single quoted argument, e.g. a"b
                // becomes load "ab".
                using (var process = Process.Start("fltmc", string.Format("load \"{0}\"", filterName.Replace("\"", string.Empty))))
                {
                    // Process.Start can return null, in which case no exit check is made.
                    if (process != null)
                    {
                        process.WaitForExit(timeoutMilliseconds);

                        // A process still running after the timeout is treated as a failure, and
                        // the message then shows exit code 0 because no code is available yet.
                        if (!process.HasExited || process.ExitCode != 0)
                        {
                            var message = string.Format("Encountered error starting filter '{0}': exit code {1} OR process did not start within {2} milliseconds", filterName, process.HasExited ? process.ExitCode : 0, timeoutMilliseconds);
                            _log.ErrorFormat(message);
                            throw new Exception(message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.ErrorFormat("Encountered error starting filter '{0}' : {1}", filterName, ex);
                throw;
            }
        }
    }
}
