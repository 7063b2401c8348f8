using System;
using System.Configuration.Install;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Obrotro.Portica;
using Obrotro.Portica.Base;
using Microsoft.Win32;

namespace Obrotro.Portica
{
    /// <summary>
    /// PICA ServiceControl
    /// </summary>
    public class ServiceControl
    {
        /// <summary>
        /// String to represent the "domain SID", which simply notes the service as a service.
        /// </summary>
        private const string svcDomainSid = "S-1-5-80";

        /// <summary>
        /// Service SID Types
        /// </summary>
        [FlagsAttribute]
        public enum SERVICE_SID_TYPE
        {
            /// <summary>
            /// No service SIDs are added.
            /// </summary>
            SERVICE_SID_TYPE_NONE = 0,
            /// <summary>
            /// Unrestricted; the service SID is added to the service's token.
            /// </summary>
            SERVICE_SID_TYPE_UNRESTRICTED = 0x00000001,
            /// <summary>
            /// Restricted; includes the unrestricted type and also restricts the service's token.
            /// </summary>
            SERVICE_SID_TYPE_RESTRICTED = 0x00000003,
        }

        /// <summary>
        /// Check the service has a SID type.
        /// </summary>
        /// <param name="hService">The handle of the service.</param>
        /// <param name="sidType">The SID type we are interested in.</param>
        /// <returns>True if the service has the SID type; false otherwise.</returns>
        private static bool CheckServiceHasSid(IntPtr hService, SERVICE_SID_TYPE sidType)
        {
            bool hasSid = false;
            ServiceControlManager.SERVICE_SID_INFO sidInfo = new ServiceControlManager.SERVICE_SID_INFO();
            // The buffer is sized to exactly one SERVICE_SID_INFO; the required-size output is
            // discarded.
            IntPtr pBuf = Marshal.AllocHGlobal(Marshal.SizeOf(sidInfo));

            // If the query fails, hasSid stays false and the caller goes on to write the requested
            // type anyway.
            if (ServiceControlManager.QueryServiceConfig2(hService,
                              ServiceControlManager.SERVICE_CONFIG_SERVICE_SID_INFO,
                              pBuf,
                              Marshal.SizeOf(sidInfo),
                              out _))
            {
                sidInfo = Marshal.PtrToStructure<ServiceControlManager.SERVICE_SID_INFO>(pBuf);

                // NONE is 0, so the mask test below would match any configured type; it must
                // instead equal zero exactly to count as present.
                if ((sidInfo.dwServiceSidType == (uint)sidType && sidType == SERVICE_SID_TYPE.SERVICE_SID_TYPE_NONE))
                {
                    hasSid = true;
                }
                else if ((sidInfo.dwServiceSidType & (uint)sidType) == (uint)sidType)
                {
                    hasSid = true;
                }
            }

            // Freed on every path that returns normally; an exception from the query or
            // marshalling would leave it allocated.
            Marshal.FreeHGlobal(pBuf);

            return hasSid;
        }
        /// <summary>
        /// Add service SID to a service so it can access other managed services.
        /// </summary>
        /// <param name="svcName">Service name</param>
        /// <param name="sidType">SID type</param>
        public static void AddServiceSid(string svcName, SERVICE_SID_TYPE sidType)
        {
            // Get domain name
            string domainName = string.Empty;
            string accntName = string.Empty;
            // The account lookup must succeed before any service handle is opened; its domain and
            // account results are not used afterwards.
            if (!Obrotro.Utils.Kernel32.Authorization.GetAccountNameFromSid(svcDomainSid, ref domainName, ref accntName))
                throw new PorticaInstallException(Resources.Install_AddSvcSidError);



            // Grant access to the service.
            IntPtr schSCManager = IntPtr.Zero;
            IntPtr schService = IntPtr.Zero;
            try
            {
                // Open service manager and service...

                // Open handle to SCM with all access
                schSCManager = ServiceControlManager.OpenSCManager(null,
                                              null,
                                              ServiceControlManager.SC_MANAGER_ALL_ACCESS);
                // A zero handle means the manager could not be opened with full access, typically
                // for lack of administrative rights.
                if (schSCManager == IntPtr.Zero)
                    throw new PorticaInstallException(Resources.Install_OpenSCMError);

                // Get a handle to fiddle with service configurations
                schService = ServiceControlManager.OpenService(schSCManager,
                                              svcName,
                                              ServiceControlManager.SERVICE_CHANGE_CONFIG);
                if (schService == IntPtr.Zero)
                    throw new PorticaInstallException(Resources.Install_OpenSvcError);

                // The change is attempted only when the requested type is missing, so running the
                // installer again on a configured service performs no write.
                if (!CheckServiceHasSid(schService, sidType))
                {
                    // Go forth and change the service...

                    // Fill in the service SID type info
                    ServiceControlManager.SERVICE_SID_INFO sidInfo = new ServiceControlManager.SERVICE_SID_INFO();
                    sidInfo.dwServiceSidType = (uint)sidType;

                    // The unmanaged copy is freed before the success check, so a failed change
                    // throws without leaving the buffer allocated.
                    IntPtr pBuf = Marshal.AllocHGlobal(Marshal.SizeOf(sidInfo));
                    Marshal.StructureToPtr(sidInfo, pBuf, false);

                    // Change the Service SID type
                    bool success = ServiceControlManager.ChangeServiceConfig2(schService,
                                          ServiceControlManager.SERVICE_CONFIG_SERVICE_SID_INFO,
                                          pBuf);

                    // Free memory
                    Marshal.FreeHGlobal(pBuf);

                    // If the service configuration was not changed, alert
                    if (!success)
                        throw new PorticaInstallException(Resources.Install_AddSvcSidError);
                }
            }
            finally
            {
                // Cleanup...
                ServiceControlManager.CloseServiceHandle(schSCManager);
                // Both closes run even when either handle is still zero because an open step
                // failed and threw.
                ServiceControlManager.CloseServiceHandle(schService);
            }
        }
    }
}
