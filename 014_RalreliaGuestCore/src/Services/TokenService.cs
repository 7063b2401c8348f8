/*
 * Enables named privileges on the current process's access token. EnableRequiredPrivileges enables
 * three of them one at a time. Each call opens the token with adjust and query rights, looks up
 * the privilege's LUID by name, marks it enabled and closes the token in every case.
 */
using System;
using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Interfaces;

namespace Ralrelia.Guest.Core.Services
{
    public class TokenService : ITokenService
    {
        private readonly INativeMethods _nativeMethods;

        public const string Semanagevolumeprivilege = "SeManageVolumePrivilege";
        public const string SeRestoreName = "SeRestorePrivilege";
        public const string SeBackupName = "SeBackupPrivilege";
        public const string SeSecurityName = "SeSecurityPrivilege";
        public const string SeTakeOwnershipName = "SeTakeOwnershipPrivilege";
        public const string SeShutdownName = "SeShutdownPrivilege";

        public TokenService(INativeMethods nativeMethods)
        {
            _nativeMethods = nativeMethods;
        }

        public void EnableRequiredPrivileges()
        {
            EnablePrivilege(Semanagevolumeprivilege);
            EnablePrivilege(SeBackupName);
            EnablePrivilege(SeRestoreName);
        }

        private void EnablePrivilege(string privilege)
        {
            EnableTokenPrivileges(privilege);
        }

        public void EnableTokenPrivileges(string privilegeFriendlyName)
        {
            const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
            const uint TOKEN_QUERY = 0x0008;
            const uint SE_PRIVILEGE_ENABLED = 0x00000002;

            var token = IntPtr.Zero;
            try
            {
                if (!_nativeMethods.OpenProcessToken(_nativeMethods.GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token))
                {
                    NativeMethodLogger.LogWin32ErrorAndThrow(Marshal.GetLastWin32Error(), "Open process error");
                }

                Luid nativeLuid;
                // A null system name looks the privilege up on the local machine. An unknown name
                // fails here and throws with that name in the message.
                if (!_nativeMethods.LookupPrivilegeValue(null, privilegeFriendlyName, out nativeLuid))
                {
                    NativeMethodLogger.LogWin32ErrorAndThrow(Marshal.GetLastWin32Error(), "LookupPrivilegeValue Error for privilege name '{0}'", privilegeFriendlyName);
                }

                // The structure carries exactly one LUID and attribute pair, so Count must stay 1
                // to match its single entry.
                TokPriv1Luid tokenPrivileges;
                tokenPrivileges.Count = 1;
                tokenPrivileges.Luid = nativeLuid;
                tokenPrivileges.Attr = SE_PRIVILEGE_ENABLED;

                // Passing false leaves the token's other privileges as they are. No previous-state
                // buffer is requested, so the length is 0 and both trailing pointers are zero.
                if (!_nativeMethods.AdjustTokenPrivileges(token, false, ref tokenPrivileges, 0, IntPtr.Zero, IntPtr.Zero))
                {
                    NativeMethodLogger.LogWin32ErrorAndThrow(Marshal.GetLastWin32Error(), "AdjustTokenPrivileges Error");
                }
            }
            finally
            {
                // token starts as IntPtr.Zero, so the close is skipped unless OpenProcessToken
                // wrote a handle into it.
                if (token != IntPtr.Zero)
                {
                    _nativeMethods.CloseHandle(token);
                }
            }
        }
    }
}
