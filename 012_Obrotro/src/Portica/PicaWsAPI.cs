/*
 * Exposes one native message-sending function under a single managed name and routes each call to
 * the 32-bit or 64-bit native library that matches the running process. Both imports bind the same
 * PICASendMessage entry point with UTF-16 strings. The dispatcher chooses between them by pointer
 * size and forwards every argument unchanged, including response by reference.
 */
using System;
using System.Runtime.InteropServices;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    static class PicaWsAPI
    {
        /// <summary>
        /// bWait is marshaled as a 4-byte Win32 BOOL; the title and message byte counts are passed
        /// separately from the strings themselves.
        /// </summary>
        [DllImport("PicaWSApi.dll", EntryPoint = "PICASendMessage", CharSet=CharSet.Unicode)]
        public extern static UInt32 PICASendMessage32Bit(IntPtr hServer,
                UInt32 SessionId,
                string Title,
                UInt32 TitleByteCount,
                string Message,
                UInt32 MessageByteCount,
                UInt32 Style,
                UInt32 Timeout,
                ref UInt32 response,
                [MarshalAs(UnmanagedType.Bool)] bool bWait);

        [DllImport("PicaWSApi64.dll", EntryPoint = "PICASendMessage", CharSet = CharSet.Unicode)]
        public extern static UInt32 PICASendMessage64Bit(IntPtr hServer,
                UInt32 SessionId,
                string Title,
                UInt32 TitleByteCount,
                string Message,
                UInt32 MessageByteCount,
                UInt32 Style,
                UInt32 Timeout,
                ref UInt32 response,
                [MarshalAs(UnmanagedType.Bool)] bool bWait);

        /// <summary>
        /// IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one.
        /// </summary>
        static public bool Is64BitProcess { get { return System.IntPtr.Size == 8; } }
        
        public static UInt32 PICASendMessage(IntPtr hServer,
                UInt32 SessionId,
                string Title,
                UInt32 TitleByteCount,
                string Message,
                UInt32 MessageByteCount,
                UInt32 Style,
                UInt32 Timeout,
                ref UInt32 response,
                [MarshalAs(UnmanagedType.Bool)] bool bWait)
        {
            // A DllImport library is loaded on first call, so only the library for this process's
            // bitness has to load.
            if (Is64BitProcess)
                return PICASendMessage64Bit(hServer, SessionId, Title, TitleByteCount, Message, MessageByteCount, Style, Timeout, ref response, bWait);

            return PICASendMessage32Bit(hServer, SessionId, Title, TitleByteCount, Message, MessageByteCount, Style, Timeout, ref response, bWait);
        }
    }
}
