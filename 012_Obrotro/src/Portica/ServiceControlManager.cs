using System;
using System.Runtime.InteropServices;

namespace Obrotro.Portica
{
    /// <summary>
    /// Service control manager calls (advapi32) for reading and changing a service's SID type.
    /// </summary>
    internal static class ServiceControlManager
    {
        /// <summary>
        /// The full access mask for the SCM database. Opening with it fails for callers without
        /// administrative rights.
        /// </summary>
        public const uint SC_MANAGER_ALL_ACCESS = 0xF003F;
        public const uint SERVICE_CHANGE_CONFIG = 0x0002;
        /// <summary>
        /// The info level for QueryServiceConfig2 and ChangeServiceConfig2 when the buffer holds a
        /// SERVICE_SID_INFO.
        /// </summary>
        public const uint SERVICE_CONFIG_SERVICE_SID_INFO = 5;

        // https://learn.microsoft.com/en-us/windows/win32/api/winsvc/ns-winsvc-service_sid_info
        [StructLayout(LayoutKind.Sequential)]
        public struct SERVICE_SID_INFO
        {
            public uint dwServiceSidType;
        }

        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr OpenSCManager(string machineName, string databaseName, uint desiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr OpenService(IntPtr scManager, string serviceName, uint desiredAccess);

        /// <summary>
        /// Called with a buffer too small, it returns false and reports the required size in
        /// bytesNeeded. The buffer is then allocated and the call repeated.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfig2W", SetLastError = true)]
        public static extern bool QueryServiceConfig2(IntPtr service, uint infoLevel, IntPtr buffer, int bufferSize, out int bytesNeeded);

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", SetLastError = true)]
        public static extern bool ChangeServiceConfig2(IntPtr service, uint infoLevel, IntPtr info);

        /// <summary>
        /// Handles from OpenSCManager and OpenService must each be closed here. Both openers return
        /// IntPtr.Zero on failure, with the error left for Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CloseServiceHandle(IntPtr handle);
    }
}
