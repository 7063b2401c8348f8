using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    /// <summary>
    /// This internal class provides a helper for the "Enforce automated logon" setting.
    /// </summary>
    internal class EnforceAutoLogonHelper
    {
        // only call the code once
        private static volatile bool _bHas3rdPartyCredentialProviderInstalledAlreadyCalled = false;

        // store the result
        private static volatile bool _bHas3rdPartyCredentialProviderInstalledCachedResult = false;

        /// <summary>
        /// return true if a 3rd party credential provider is installed
        /// </summary>
        public static bool Has3rdPartyCredentialProviderInstalled
        {
            // The result is computed once and cached for the life of the process; the installed
            // credential providers are assumed not to change while the service runs.
            get
            {
                FunctionTrace functionTrace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());
                
                // Two threads can both see false here and both run the registry scan; that is
                // harmless because each writes the same result.
                if (_bHas3rdPartyCredentialProviderInstalledAlreadyCalled)
                {
                    functionTrace.Log("3rd party Credential Provider installed: {0}",
                        _bHas3rdPartyCredentialProviderInstalledCachedResult ? "true" : "false");
                    functionTrace.Exit();
                    return _bHas3rdPartyCredentialProviderInstalledCachedResult;
                }

                // Environment.OSVersion reports the version the process is manifested for, so on a
                // later Windows it can still report 6.2 and fall into the Win8 branch.
                OperatingSystem OSInfo = Environment.OSVersion;
                if (OSInfo.Version.Major == 6 && OSInfo.Version.Minor == 0) // Vista
                {
                    _bHas3rdPartyCredentialProviderInstalledCachedResult = VistaHas3rdPartyCredentialProviderInstalled();
                }
                else if (OSInfo.Version.Major == 6 && OSInfo.Version.Minor == 1) // Win7
                {
                    _bHas3rdPartyCredentialProviderInstalledCachedResult = Win7Has3rdPartyCredentialProviderInstalled();
                }
                else if (OSInfo.Version.Major == 6 && OSInfo.Version.Minor >= 2) // Win8+; Monikers: Win8=6.2, Win8.1=6.3
                {
                    // Minor >= 2 covers 6.2 and 6.3, so both versions are checked against the Win8
                    // list.
                    _bHas3rdPartyCredentialProviderInstalledCachedResult = Win8Has3rdPartyCredentialProviderInstalled();
                }
                else // OS is not Vista, Win7 or Win8. We just don't know what CP it has got. Assume no 3rd party
                {
                    // Versions outside 6.x (for example a reported 10.0 or 5.1) are treated as
                    // having no third-party provider, so forced automatic logon is not blocked on
                    // them.
                    _bHas3rdPartyCredentialProviderInstalledCachedResult = false;
                }

                // The flag is set only after the result field is written; a reader that sees the
                // flag therefore reads the computed result rather than the default false.
                _bHas3rdPartyCredentialProviderInstalledAlreadyCalled = true; // we don't expect CP to change at runtime..

                functionTrace.Log("3rd party Credential Provider installed: {0}",
                        _bHas3rdPartyCredentialProviderInstalledCachedResult ? "true" : "false");

                functionTrace.Exit();
                return _bHas3rdPartyCredentialProviderInstalledCachedResult;
            }
        }

        // set containing the default credential providers meeting the criterias
        // of __Default__ CPs in HKLM for Vista
        private static HashSet<Guid> _vistaDefaultCredentialProviders = new HashSet<Guid>(new[] {
            new Guid("25CBB996-92ED-457e-B28C-4774084BD562"), // Windows 7 credential provider
            new Guid("3dd6bec0-8193-4ffe-ae25-e08e39ea4063"), // Built-in local Credential Provider
            new Guid("5B340FA8-5C3F-45de-87C8-487ABE91013E"), // Remote Desktop Services Credential Provider
            new Guid("6f45dc1e-5384-457a-bc13-2cd81b0d28ed"), // ICA Authentication Provider
            new Guid("6D050C58-74E0-40f0-87F6-FDD115B589F8"), // Local Fast User Switching Credential Provider
            new Guid("E9D39484-2C27-48C2-AC74-3744075A8E43"), // Auto Logon Credential Provider
            new Guid("8bf9a910-a8ff-457f-999f-a5ca10b4a885"), // Network PLAP Credential Provider
            new Guid("94596c7e-3744-41ce-893e-bbf09122f76a"), // Network Credential Provider
        });

        // set containing the default credential providers meeting the criterias
        // of __Default__ CPs in HKLM for Win 7
        private static HashSet<Guid> _win7DefaultCredentialProviders = new HashSet<Guid>(new[] {
            new Guid("25CBB996-92ED-457e-B28C-4774084BD562"), // Windows 7 credential provider
            new Guid("3dd6bec0-8193-4ffe-ae25-e08e39ea4063"), // Built-in local Credential Provider
            new Guid("5B340FA8-5C3F-45de-87C8-487ABE91013E"), // Remote Desktop Services Credential Provider
            new Guid("503739d0-4c5e-4cfd-b3ba-d881334f0df2"), // Microsoft Password Synchronization Credential Provider
            new Guid("6f45dc1e-5384-457a-bc13-2cd81b0d28ed"), // ICA Authentication Provider
            new Guid("6D050C58-74E0-40f0-87F6-FDD115B589F8"), // Local Fast User Switching Credential Provider
            new Guid("E9D39484-2C27-48C2-AC74-3744075A8E43"), // Auto Logon Credential Provider
            new Guid("8bf9a910-a8ff-457f-999f-a5ca10b4a885"), // Network PLAP Credential Provider
            new Guid("94596c7e-3744-41ce-893e-bbf09122f76a"), // Network Credential Provider
            new Guid("AC3AC249-E820-4343-A65B-377AC634DC09"), // WinBio Credential Provider
            new Guid("e74e57b0-6c6d-44d5-9cda-fb2df5ed7435") // Code Integrity Software Policy Credential Provider
        });
        
        // set containing the default credential providers meeting the criterias
        // of __Default__ CPs in HKLM for Win 8
        private static HashSet<Guid> _win8DefaultCredentialProviders = new HashSet<Guid>(new[] {
            new Guid("1b283861-754f-4022-ad47-a5eaaa618894"), // Server Manager Credential Providers Version 2.0
            new Guid("2135f72a-90b5-4ed3-a7f1-8bb705ac276a"), // Windows Hello Pin Credential Provider
            new Guid("25CBB996-92ED-457e-B28C-4774084BD562"), // Windows 7 credential provider
            new Guid("3dd6bec0-8193-4ffe-ae25-e08e39ea4063"), // Built-in Local User Interface Credential
            new Guid("5B340FA8-5C3F-45de-87C8-487ABE91013E"), // Remote Desktop Services Credential Provider
            new Guid("600e7adb-da3e-41a4-9225-3c0399e88c0c"), // Microsoft username and password credential Provider
            new Guid("6f45dc1e-5384-457a-bc13-2cd81b0d28ed"), // ICA Authentication Provider
            new Guid("60b78e88-ead8-445c-9cfd-0b87f74ea6cd"), // PIN Logon Credential Provider
            new Guid("6D050C58-74E0-40f0-87F6-FDD115B589F8"), // Local Fast User Switching Credential Provider
            new Guid("E9D39484-2C27-48C2-AC74-3744075A8E43"), // Microsoft Account Credential Provider (API)
            new Guid("8FD7E19C-3BF7-489B-A72C-846AB3678C96"), // Server Manager Credential Providers Version 2.0
            new Guid("94596c7e-3744-41ce-893e-bbf09122f76a"), // Network Credential Provider
            new Guid("BEC09223-B018-416D-A0AC-523971B639F5"), // Microsoft Account credential GUI class (interactive)
            new Guid("cb82ea12-9f71-446d-89e1-8d0924e1256e"), // Windows Live ID Password Credential Provider
            new Guid("e74e57b0-6c6d-44d5-9cda-fb2df5ed7435"), // Code Integrity Software Policy Credential Provider (WS08R2 only)
            new Guid("F8A0B131-5F68-486c-8040-7E8FC3C85BB6"), // VaultCredentialProvider Component
        });

        /// <summary>
        /// Returns true when any provider registered under HKLM is missing from the Vista default
        /// list.
        /// </summary>
        public static bool VistaHas3rdPartyCredentialProviderInstalled()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            bool ret = RegistryCheckHas3rdPartyCredentialProviderInstalled(_vistaDefaultCredentialProviders);

            functionTrace.Exit();
            return ret;
        }

        /// <summary>
        /// Returns true when any provider registered under HKLM is missing from the Windows 7
        /// default list.
        /// </summary>
        public static bool Win7Has3rdPartyCredentialProviderInstalled()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            bool ret = RegistryCheckHas3rdPartyCredentialProviderInstalled(_win7DefaultCredentialProviders);

            functionTrace.Exit();
            return ret;
        }

        /// <summary>
        /// Returns true when any provider registered under HKLM is missing from the Windows 8
        /// default list, which is also used for 6.3.
        /// </summary>
        public static bool Win8Has3rdPartyCredentialProviderInstalled()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            bool ret = RegistryCheckHas3rdPartyCredentialProviderInstalled(_win8DefaultCredentialProviders);

            functionTrace.Exit();
            return ret;
        }

        /// <summary>
        /// Browse HKLM to detect 3rd party credential providers (based on GUID)
        /// For Vista to Win8.1:
        /// The force auto logon is honored only when:
        ///  * All the Credential providers implemented on computer are Microsoft's default ones (known list)
        /// </summary>
        protected static bool RegistryCheckHas3rdPartyCredentialProviderInstalled(HashSet<Guid> defaultCredentialProviders)
        {
            // Returns true as soon as one registered provider GUID is not in the given set. A
            // missing key or any exception yields false, so a failed scan never blocks auto logon.
            FunctionTrace functionTrace = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod()
                );

            bool presence3rdPartyCredentialProvidersFound = false;

            try
            {
                // open HKLM
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers"))
                {
                    // OpenSubKey returns null when the key does not exist; in that case no
                    // third-party provider is reported.
                    if (key != null)
                    {
                        // for each GUID sub key found in SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers:
                        foreach (string strGUID in key.GetSubKeyNames())
                        {
                            {
                                // SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers
                                // contains sub keys with names belonging to the enum GUID.
                                Guid guid = new Guid(strGUID);

                                // Guid comparison ignores letter case, so the mixed-case entries
                                // in the sets match regardless of how the registry writes the
                                // subkey names. A subkey name that is not a GUID makes new Guid
                                // throw, which ends the whole scan with false.
                                if (!defaultCredentialProviders.Contains(guid))
                                {
                                    functionTrace.Log(FunctionTraceLevel.Info, "Detected 3rd Party Credential Provider with Guid: {0}", guid.ToString("D"));
                                    presence3rdPartyCredentialProvidersFound = true;
                                    // A single unknown provider is enough, so the scan stops at
                                    // the first one.
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                // Any exception, such as access denied or a malformed GUID subkey name, is logged.
                // The result stays at whatever was found before the exception.
                functionTrace.Except(exp);
            }

            functionTrace.Exit();
            return presence3rdPartyCredentialProvidersFound;
        }
    }
}
