/*
 * Forwards printer-session disconnect and terminate calls, and user logon, unlock and logoff
 * notifications, to native DLLs. Each operation is a pair of imports of one exported name, one
 * from a 32-bit DLL and one from a 64-bit DLL, plus a wrapper that picks one through
 * Is64BitProcess. Callers use only the wrappers. The notification wrappers pass a
 * WLX_NOTIFICATION_INFO by reference, so the native code works on the caller's struct.
 */
namespace Obrotro.Portica
{
    using System;
    using System.Runtime.InteropServices;

    internal static class CtxPrn
    {

        #region CtxPrnDisconnectSession

        /// <summary>
        /// The two imports in each pair differ only in their DLL. The runtime loads a DllImport
        /// library on the first call, so going through the wrapper keeps the DLL of the other
        /// bitness from ever being loaded into this process.
        /// </summary>
        [DllImport("ctxprn.dll", EntryPoint = "CtxPrnDisconnectSession")]
        internal static extern void DisconnectSession32Bit(int sessionId);

        [DllImport("ctxprn64.dll", EntryPoint = "CtxPrnDisconnectSession")]
        internal static extern void DisconnectSession64Bit(int sessionId);

        /// <summary>
        /// Calls the 64-bit import when pointers are 8 bytes and the 32-bit import otherwise. A
        /// direct call to the import of the wrong bitness would fail to load its DLL.
        /// </summary>
        internal static void DisconnectSession(int sessionId)
        {
            if (Is64BitProcess)
            {
                CtxPrn.DisconnectSession64Bit(sessionId);
            }
            else
            {
                CtxPrn.DisconnectSession32Bit(sessionId);
            }
        }

        #endregion

        #region CtxPrnTerminateSession

        [DllImport("ctxprn.dll", EntryPoint = "CtxPrnTerminateSession")]
        internal static extern void TerminateSession32Bit(int sessionId);

        [DllImport("ctxprn64.dll", EntryPoint = "CtxPrnTerminateSession")]
        internal static extern void TerminateSession64Bit(int sessionId);

        internal static void TerminateSession(int sessionId)
        {
            if (Is64BitProcess)
            {
                CtxPrn.TerminateSession64Bit(sessionId);
            }
            else
            {
                CtxPrn.TerminateSession32Bit(sessionId);
            }
        }

        #endregion

        #region CpWSWLXNotifyLogon

        /// <summary>
        /// Logon, unlock and logoff notifications come from the cpwswlx libraries, not from the
        /// ctxprn libraries that handle disconnect and terminate.
        /// </summary>
        [DllImport("cpwswlx.dll", EntryPoint = "CpWSWLXNotifyLogon")]
        internal static extern void CpWSWLXNotifyLogon32Bit(ref WLX_NOTIFICATION_INFO wlxNotificationInfo);

        [DllImport("cpwswlx64.dll", EntryPoint = "CpWSWLXNotifyLogon")]
        internal static extern void CpWSWLXNotifyLogon64Bit(ref WLX_NOTIFICATION_INFO wlxNotificationInfo);

        /// <summary>
        /// PrintManager's direct notification path fills in Size and hUserToken on the struct
        /// before calling any of these three wrappers.
        /// </summary>
        public static void NotifyPrinterServiceUserLogon(ref WLX_NOTIFICATION_INFO wlxNotificationInfo)
        {
            if (Is64BitProcess)
            {
                CtxPrn.CpWSWLXNotifyLogon64Bit(ref wlxNotificationInfo);
            }
            else
            {
                CtxPrn.CpWSWLXNotifyLogon32Bit(ref wlxNotificationInfo);
            }
        }

        #endregion

        #region CpWSWLXNotifyUnlock

        [DllImport("cpwswlx.dll", EntryPoint = "CpWSWLXNotifyUnlock")]
        internal static extern void CpWSWLXNotifyUnlock32Bit(ref WLX_NOTIFICATION_INFO wlxNotificationInfo);

        [DllImport("cpwswlx64.dll", EntryPoint = "CpWSWLXNotifyUnlock")]
        internal static extern void CpWSWLXNotifyUnlock64Bit(ref WLX_NOTIFICATION_INFO wlxNotificationInfo);

        public static void NotifyPrinterServiceUserUnlock(ref WLX_NOTIFICATION_INFO wlxNotificationInfo)
        {
            if (Is64BitProcess)
            {
                CtxPrn.CpWSWLXNotifyUnlock64Bit(ref wlxNotificationInfo);
            }
            else
            {
                CtxPrn.CpWSWLXNotifyUnlock32Bit(ref wlxNotificationInfo);
            }
        }

        #endregion

        #region CpWSWLXNotifyLogoff

        [DllImport("cpwswlx.dll", EntryPoint = "CpWSWLXNotifyLogoff")]
        internal static extern void CpWSWLXNotifyLogoff32Bit(ref WLX_NOTIFICATION_INFO wlxNotificationInfo);

        [DllImport("cpwswlx64.dll", EntryPoint = "CpWSWLXNotifyLogoff")]
        internal static extern void CpWSWLXNotifyLogoff64Bit(ref WLX_NOTIFICATION_INFO wlxNotificationInfo);

        public static void NotifyPrinterServiceUserLogoff(ref WLX_NOTIFICATION_INFO wlxNotificationInfo)
        {
            if (Is64BitProcess)
            {
                CtxPrn.CpWSWLXNotifyLogoff64Bit(ref wlxNotificationInfo);
            }
            else
            {
                CtxPrn.CpWSWLXNotifyLogoff32Bit(ref wlxNotificationInfo);
            }
        }
        #endregion

        /// <summary>
        /// Checked again on every call, not cached. IntPtr.Size is 8 in a 64-bit process and 4 in a
        /// 32-bit one.
        /// </summary>
        public static bool Is64BitProcess => (IntPtr.Size == 8);
    }
}
