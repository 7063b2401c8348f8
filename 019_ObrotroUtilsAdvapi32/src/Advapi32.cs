using System;
using System.Runtime.InteropServices;

namespace Obrotro.Utils.Advapi32
{
    /// <summary>
    /// advapi32.dll entry points for tokens, logon, security descriptors and in-memory
    /// encryption. Failures set the last error, read with Marshal.GetLastWin32Error.
    /// </summary>
    public static class Advapi32
    {
        /// <summary>
        /// Group attribute: the group is only matched against deny entries.
        /// </summary>
        public const int SE_GROUP_USE_FOR_DENY_ONLY = 0x00000010;

        public enum TOKEN_INFORMATION_CLASS
        {
            TokenGroups = 2,
            TokenElevationType = 18,
            TokenLinkedToken = 19
        }

        public enum TOKEN_ELEVATION_TYPE
        {
            TokenElevationTypeDefault = 1,
            TokenElevationTypeFull = 2,
            TokenElevationTypeLimited = 3
        }

        public enum SecurityImpersonationLevel
        {
            Impersonation = 2
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool GetTokenInformation(IntPtr TokenHandle, TOKEN_INFORMATION_CLASS TokenInformationClass, IntPtr TokenInformation, uint TokenInformationLength, out uint ReturnLength);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool DuplicateToken(IntPtr ExistingTokenHandle, SecurityImpersonationLevel ImpersonationLevel, ref IntPtr DuplicateTokenHandle);

        /// <summary>
        /// lpszPassword points at the zero-terminated UTF-16 password, so the clear text never
        /// becomes a managed string.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, IntPtr lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        [DllImport("advapi32.dll", EntryPoint = "ConvertStringSecurityDescriptorToSecurityDescriptorW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool NativeConvertStringSecurityDescriptorToSecurityDescriptor(string StringSecurityDescriptor, uint StringSDRevision, out IntPtr SecurityDescriptor, out uint SecurityDescriptorSize);

        /// <summary>
        /// The descriptor is allocated by the system and must be released with LocalFree.
        /// </summary>
        public static bool ConvertStringSecurityDescriptorToSecurityDescriptor(string stringSecurityDescriptor, uint revision, ref IntPtr securityDescriptor, ref ulong securityDescriptorSize)
        {
            uint size;
            bool bRet = NativeConvertStringSecurityDescriptorToSecurityDescriptor(stringSecurityDescriptor, revision, out securityDescriptor, out size);
            securityDescriptorSize = size;
            return bRet;
        }

        /// <summary>
        /// RtlEncryptMemory: encrypts a buffer whose size is a multiple of 16 in place. Returns an
        /// NTSTATUS, 0 on success.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "SystemFunction040")]
        public static extern uint EncryptMemory(IntPtr Memory, uint MemorySize, uint OptionFlags);

        /// <summary>
        /// RtlDecryptMemory: reverses EncryptMemory with the same option flags.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "SystemFunction041")]
        public static extern uint DecryptMemory(IntPtr Memory, uint MemorySize, uint OptionFlags);
    }
}
