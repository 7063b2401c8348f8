using System;
using System.Net;
using System.Runtime.InteropServices;

namespace Obrotro.Portica.Interop
{
    /// <summary>
    /// Remote Desktop Services calls. On a false return the Win32 error is left for
    /// Marshal.GetLastWin32Error, and the out value holds the one set before the query.
    /// </summary>
    static class Wtsapi32
    {
        /// <summary>
        /// Zero selects the server this process runs on.
        /// </summary>
        public static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;
        public const int RPC_S_INVALID_BINDING = 1702;
        public const int ERROR_CTX_WINSTATION_NOT_FOUND = 7022;

        private enum WTS_INFO_CLASS
        {
            WTSUserName = 5,
            WTSDomainName = 7,
            WTSConnectState = 8,
            WTSClientName = 10,
            WTSClientAddress = 14,
            WTSClientProtocolType = 16
        }

        // https://learn.microsoft.com/en-us/windows/win32/api/wtsapi32/ns-wtsapi32-wts_client_address
        [StructLayout(LayoutKind.Sequential)]
        public struct WTS_CLIENT_ADDRESS
        {
            public int AddressFamily;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] Address;

            /// <summary>
            /// The address bytes start at offset 2 of Address. Empty for families other than IPv4
            /// and IPv6.
            /// </summary>
            public override string ToString()
            {
                // Only the family decides how many bytes are read. An IPv4 address is taken from
                // Address[2..5] and an IPv6 address from Address[2..17], both inside the 20-byte
                // array.
                int length = AddressFamily == (int)System.Net.Sockets.AddressFamily.InterNetwork ? 4
                    : AddressFamily == (int)System.Net.Sockets.AddressFamily.InterNetworkV6 ? 16 : 0;
                if (length == 0 || Address == null)
                {
                    return string.Empty;
                }
                byte[] ip = new byte[length];
                // Address must hold at least length + 2 bytes. The marshalled struct always has
                // 20.
                Array.Copy(Address, 2, ip, 0, length);
                return new IPAddress(ip).ToString();
            }
        }

        /// <summary>
        /// -1 while no session is attached to the console.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern int WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSLogoffSession(IntPtr hServer, uint sessionId, bool bWait);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSDisconnectSession(IntPtr hServer, uint sessionId, bool bWait);

        /// <summary>
        /// The lengths are in bytes. With bWait false the response is IDASYNC.
        /// </summary>
        [DllImport("wtsapi32.dll", EntryPoint = "WTSSendMessageW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool WTSSendMessage(IntPtr hServer, uint sessionId, string title, uint titleLength,
            string message, uint messageLength, uint style, uint timeout, out uint response, bool bWait);

        [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessionsW", SetLastError = true)]
        private static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version,
            out IntPtr sessionInfo, out int count);

        [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, uint sessionId,
            WTS_INFO_CLASS infoClass, out IntPtr buffer, out uint bytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);

        public static bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version, out WTS_SESSION_INFO[] sessions)
        {
            // Starts as an empty array, so on failure callers get zero entries rather than null.
            sessions = new WTS_SESSION_INFO[0];
            IntPtr buffer;
            int count;
            if (!WTSEnumerateSessions(hServer, reserved, version, out buffer, out count))
            {
                return false;
            }
            try
            {
                // A count of 0 gives an empty array, and the buffer is still freed below.
                sessions = new WTS_SESSION_INFO[count];
                // The stride is the managed marshalled size. Entry i is read at buffer + i * size,
                // so this struct must keep the native field layout.
                int size = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                for (int i = 0; i < count; i++)
                {
                    sessions[i] = Marshal.PtrToStructure<WTS_SESSION_INFO>(IntPtr.Add(buffer, i * size));
                }
            }
            finally
            {
                // Runs even if a read throws. The strings have already been copied out, so nothing
                // refers to the buffer afterwards.
                WTSFreeMemory(buffer);
            }
            return true;
        }

        public static bool WTSQuerySessionUsername(IntPtr hServer, uint sessionId, out string userName)
        {
            userName = string.Empty;
            // The PtrToStringUni delegate copies the text before Query frees the buffer.
            return Query(hServer, sessionId, WTS_INFO_CLASS.WTSUserName, Marshal.PtrToStringUni, ref userName);
        }

        public static bool WTSQuerySessionDomain(IntPtr hServer, uint sessionId, out string domain)
        {
            domain = string.Empty;
            return Query(hServer, sessionId, WTS_INFO_CLASS.WTSDomainName, Marshal.PtrToStringUni, ref domain);
        }

        public static bool WTSQuerySessionClientName(IntPtr hServer, uint sessionId, out string clientName)
        {
            clientName = string.Empty;
            return Query(hServer, sessionId, WTS_INFO_CLASS.WTSClientName, Marshal.PtrToStringUni, ref clientName);
        }

        public static bool WTSQuerySessionClientAddress(IntPtr hServer, uint sessionId, out WTS_CLIENT_ADDRESS address)
        {
            address = new WTS_CLIENT_ADDRESS();
            // PtrToStructure copies all fields, including the 20 address bytes, out of the native
            // buffer.
            return Query(hServer, sessionId, WTS_INFO_CLASS.WTSClientAddress, Marshal.PtrToStructure<WTS_CLIENT_ADDRESS>, ref address);
        }

        /// <summary>
        /// A failed query reads as WTSConnected, a session that is not active.
        /// </summary>
        public static bool WTSQuerySessionConnectState(IntPtr hServer, uint sessionId, out WTS_CONNECTSTATE_CLASS state)
        {
            state = WTS_CONNECTSTATE_CLASS.WTSConnected;
            // The connect state is read as a 32-bit enum value.
            return Query(hServer, sessionId, WTS_INFO_CLASS.WTSConnectState, p => (WTS_CONNECTSTATE_CLASS)Marshal.ReadInt32(p), ref state);
        }

        public static bool WTSQuerySessionProtocolType(IntPtr hServer, uint sessionId, out WTS_CLIENTPROTOCOLTYPE protocolType)
        {
            // On failure the caller sees Console.
            protocolType = WTS_CLIENTPROTOCOLTYPE.Console;
            // Only 16 bits are read for the protocol type. A wider read would run past the
            // returned value.
            return Query(hServer, sessionId, WTS_INFO_CLASS.WTSClientProtocolType, p => (WTS_CLIENTPROTOCOLTYPE)Marshal.ReadInt16(p), ref protocolType);
        }

        /// <summary>
        /// value is assigned only on success, and read runs before the buffer is freed. A read
        /// delegate must copy everything it needs and must not keep the pointer.
        /// </summary>
        private static bool Query<T>(IntPtr hServer, uint sessionId, WTS_INFO_CLASS infoClass, Func<IntPtr, T> read, ref T value)
        {
            IntPtr buffer;
            uint bytesReturned;
            if (!WTSQuerySessionInformation(hServer, sessionId, infoClass, out buffer, out bytesReturned))
            {
                return false;
            }
            try
            {
                value = read(buffer);
            }
            finally
            {
                WTSFreeMemory(buffer);
            }
            return true;
        }
    }
}
