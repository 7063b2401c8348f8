using System.Runtime.InteropServices;

namespace Obrotro.Portica.Interop
{
    // https://learn.microsoft.com/en-us/windows/win32/api/wtsapi32/ns-wtsapi32-wts_session_infow
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WTS_SESSION_INFO
    {
        public uint SessionId;
        /// <summary>
        /// LPWStr copies the name into a managed string, so it stays valid after the enumeration
        /// buffer is freed.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string WinStationName;
        public WTS_CONNECTSTATE_CLASS State;
    }
}
