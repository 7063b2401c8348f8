using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace RegistryUtils
{
    /// <summary>
    /// Watches a registry key and its subkeys with RegNotifyChangeKeyValue on a worker thread, and
    /// reports the service status to the service control manager.
    /// </summary>
    public class NativeMethods : IDisposable
    {
        private const int KEY_QUERY_VALUE = 0x0001;
        private const int KEY_NOTIFY = 0x0010;
        private const int STANDARD_RIGHTS_READ = 0x00020000;

        /// <summary>
        /// Raised when a subkey or a value under the watched key changes.
        /// </summary>
        public event EventHandler RegChanged;

        /// <summary>
        /// Raised when the key cannot be opened or watched; the worker thread ends after it.
        /// </summary>
        public event ErrorEventHandler Error;

        private readonly IntPtr _registryHive;
        private readonly string _registrySubName;
        private readonly RegChangeNotifyFilter _regFilter = RegChangeNotifyFilter.Key | RegChangeNotifyFilter.Value;
        private readonly ManualResetEvent _eventTerminate = new ManualResetEvent(false);
        private Thread _thread;

        public NativeMethods(RegistryHive registryHive, string subKey)
        {
            // The predefined HKEY handles are the RegistryHive values sign-extended to a pointer.
            _registryHive = new IntPtr((int)registryHive);
            _registrySubName = subKey;
        }

        public void Dispose()
        {
            Stop();
            _eventTerminate.Close();
        }

        public void Start()
        {
            _eventTerminate.Reset();
            _thread = new Thread(MonitorThread) { IsBackground = true, Name = "Registry monitor" };
            _thread.Start();
        }

        /// <summary>
        /// Stops watching and waits for the worker thread to end; does nothing when not watching.
        /// </summary>
        public void Stop()
        {
            var thread = _thread;
            _thread = null;
            if (thread == null)
            {
                return;
            }
            _eventTerminate.Set();
            // The Error handler may call Stop from the worker thread itself.
            if (thread != Thread.CurrentThread)
            {
                thread.Join();
            }
        }

        private void MonitorThread()
        {
            IntPtr registryKey;
            int result = RegOpenKeyEx(_registryHive, _registrySubName, 0, STANDARD_RIGHTS_READ | KEY_QUERY_VALUE | KEY_NOTIFY, out registryKey);
            if (result != 0)
            {
                OnError(new Win32Exception(result));
                return;
            }
            try
            {
                using (var eventNotify = new AutoResetEvent(false))
                {
                    var waitHandles = new WaitHandle[] { eventNotify, _eventTerminate };
                    while (!_eventTerminate.WaitOne(0))
                    {
                        result = RegNotifyChangeKeyValue(registryKey, true, _regFilter, eventNotify.SafeWaitHandle.DangerousGetHandle(), true);
                        if (result != 0)
                        {
                            OnError(new Win32Exception(result));
                            return;
                        }
                        if (WaitHandle.WaitAny(waitHandles) == 0)
                        {
                            RegChanged?.Invoke(this, EventArgs.Empty);
                        }
                    }
                }
            }
            finally
            {
                RegCloseKey(registryKey);
            }
        }

        private void OnError(Exception e)
        {
            Error?.Invoke(this, new ErrorEventArgs(e));
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegOpenKeyEx(IntPtr hKey, string subKey, int options, int samDesired, out IntPtr phkResult);

        [DllImport("advapi32.dll")]
        private static extern int RegNotifyChangeKeyValue(IntPtr hKey, bool watchSubtree, RegChangeNotifyFilter notifyFilter, IntPtr hEvent, bool asynchronous);

        [DllImport("advapi32.dll")]
        private static extern int RegCloseKey(IntPtr hKey);

        public enum ServiceState
        {
            SERVICE_STOPPED = 0x00000001,
            SERVICE_START_PENDING = 0x00000002,
            SERVICE_STOP_PENDING = 0x00000003,
            SERVICE_RUNNING = 0x00000004,
        }

        /// <summary>
        /// SERVICE_STATUS, as SetServiceStatus takes it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ServiceStatus
        {
            public int dwServiceType;
            public ServiceState dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
        }

        [DllImport("advapi32.dll", EntryPoint = "SetServiceStatus", SetLastError = true)]
        public static extern bool ManageServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);
    }
}
