using System;
using System.Net;
using Microsoft.Win32;
using System.Reflection;
using Obrotro.Portica.ICA;
using Obrotro.Utils.Diagnostics;
using Obrotro.Portica.Base;

namespace Obrotro.Portica
{

    /// <summary>
    /// Utilities for managing the Portica Filter Evidence registry values
    /// </summary>
    static class FilterEvidence
    {   
        // Key to info about Session Group Policy settings
        private static string _regKeyUserFilterEvidence;
        private const string regKeyUserFilterEvidence32 = @"Software\Obrotro\Portica\Policy\Session\PolicyInputValues";
        /// <summary>
        /// The 64-bit variant goes under WOW6432Node, the area a 32-bit reader sees through
        /// registry redirection.
        /// </summary>
        private const string regKeyUserFilterEvidence64 = @"Software\WOW6432Node\Obrotro\Portica\Policy\Session\PolicyInputValues";

        // Key to info about Machine Group Policy settings
        private static string _regKeyMachineFilterEvidence;
        private const string regKeyMachineFilterEvidence32 = @"Software\Obrotro\Portica\Policy\Machine\PolicyInputValues";
        private const string regKeyMachineFilterEvidence64 = @"Software\WOW6432Node\Obrotro\Portica\Policy\Machine\PolicyInputValues";

        // Value names read by the filter evidence DLL
        private const string _clientName = "ClientName";
        private const string _clientAddress = "ClientIP";
        private const string _wanScalersPresent = "WanScalersPresent";
        
        /// <summary>
        /// Uses the client configuration data received to update the Portica Filter Evidence registry values.
        /// </summary>
        /// <param name="clientConfig">Client configuration data</param>
        public static void Process(PICADDAPI_CONFIG clientConfig)
        {
            FunctionTrace ct = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {   
                // ClientSockAddress.IPAddress holds the IPv4 or IPv6 address.
                IPAddress clientAddress = clientConfig.ClientSockAddress.IPAddress;
                
                // Set up the filter evidence registry key values
                _regKeyMachineFilterEvidence = Is64BitProcess ? regKeyMachineFilterEvidence64 : regKeyMachineFilterEvidence32;
                ct.Log("_regKeyMachineFilterEvidence: {0}", _regKeyMachineFilterEvidence);

                // The key choice is recomputed on every call, so both key fields are only
                // meaningful after Process has run at least once.
                _regKeyUserFilterEvidence = Is64BitProcess ? regKeyUserFilterEvidence64 : regKeyUserFilterEvidence32;
                ct.Log("_regKeyUserFilterEvidence: {0}", _regKeyUserFilterEvidence);

                // Update registry - the filter evidence DLL will pull policies from here.

                ct.Log("Updating registry with group policy values for PortICA filter evidence DLL to find them...");

                ct.Log("Updating Machine policies: ClientName");
                RegistryUtilities.SetRegValue(_regKeyMachineFilterEvidence, _clientName, clientConfig.ClientName, RegistryValueKind.String);

                ct.Log("Updating Machine policies: ClientIP");
                // ToString gives dotted form for IPv4 and colon-hex form for IPv6, so the reader
                // must accept both formats.
                RegistryUtilities.SetRegValue(_regKeyMachineFilterEvidence, _clientAddress, clientAddress.ToString(), RegistryValueKind.String);

                ct.Log("Updating Machine policies: WanScalersPresent");
                // The flag is stored as a DWord, 1 when WAN scalers are present and 0 otherwise,
                // rather than as a string.
                RegistryUtilities.SetRegValue(_regKeyMachineFilterEvidence, _wanScalersPresent, clientConfig.bWanScalersPresent ? 1 : 0, RegistryValueKind.DWord);
               
                ct.Log("Updating User policies: ClientName");
                // The same three values are written to both the machine key and the session key,
                // so the two keys carry identical evidence.
                RegistryUtilities.SetRegValue(_regKeyUserFilterEvidence, _clientName, clientConfig.ClientName, RegistryValueKind.String);

                ct.Log("Updating User policies: ClientIP");
                RegistryUtilities.SetRegValue(_regKeyUserFilterEvidence, _clientAddress, clientAddress.ToString(), RegistryValueKind.String);

                ct.Log("Updating User policies: WanScalersPresent");
                RegistryUtilities.SetRegValue(_regKeyUserFilterEvidence, _wanScalersPresent, clientConfig.bWanScalersPresent ? 1 : 0, RegistryValueKind.DWord);
               
            }
            catch (Exception e)
            {
                // Any failure, including a null address or a failed write, is logged and
                // swallowed, and values written before the failure stay in place.
                ct.Except(e);
            }
            finally
            {
                // Exit runs on both the success and the failure path, so every Enter trace is
                // paired with an Exit.
                ct.Exit();
            }
        }
        /// <summary>
        /// The Portica and GP backend server process 
        /// (for which policies are being applied) could 
        /// be 64 or 32 bit in nature, this property determines that.
        /// </summary>
        private static bool Is64BitProcess
        {
            get
            {
                // IntPtr.Size is 8 only in a 64-bit process, so this reports the bitness of the
                // running process, not of the operating system.
                return IntPtr.Size == 8;
            }
        }
    }
}
