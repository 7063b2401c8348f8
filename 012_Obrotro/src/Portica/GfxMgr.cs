using System;
using System.Runtime.InteropServices;
using Obrotro.Portica.ICA;

namespace Obrotro.Portica
{
    /// <summary>
    /// Calls into the graphics manager that drives each session's display (GfxMgrApi.dll). Every
    /// call names the session and returns whether the graphics manager carried it out.
    /// </summary>
    internal static class GfxMgr
    {
        private const string GfxMgrDll = "GfxMgrApi.dll";

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ClientId
        {
            public ushort productId;
            public uint serialNumber;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.CLIENTNAME_LENGTH + 1)]
            public string name;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct Rect
        {
            public short left;
            public short top;
            public short right;
            public short bottom;
        }

        /// <summary>
        /// Switches the session's display to the connected client.
        /// </summary>
        [DllImport(GfxMgrDll, EntryPoint = "GfxMgrConnect")]
        public static extern bool Connect(int sessionId, ClientId clientId);

        /// <summary>
        /// Takes the display back from the client, to the local console when restoreConsole is set.
        /// </summary>
        [DllImport(GfxMgrDll, EntryPoint = "GfxMgrDisconnect")]
        public static extern bool Disconnect(int sessionId, bool restoreConsole);

        [DllImport(GfxMgrDll, EntryPoint = "GfxMgrClose")]
        public static extern bool Close(int sessionId);

        /// <summary>
        /// Hands size bytes of a client-to-host graphics command at data to the graphics manager.
        /// </summary>
        [DllImport(GfxMgrDll, EntryPoint = "GfxMgrClientCmd")]
        public static extern bool ClientCmd(int sessionId, IntPtr data, uint size);

        [DllImport(GfxMgrDll, EntryPoint = "GfxMgrDisplaySasDesktop")]
        public static extern bool DisplaySasDesktop(int sessionId, bool enable);

        [DllImport(GfxMgrDll, EntryPoint = "GfxMgrNotifyLogon")]
        public static extern bool NotifyLogon(int sessionId);

        [DllImport(GfxMgrDll, EntryPoint = "GfxMgrRedrawRect")]
        public static extern bool RedrawRect(int sessionId, Rect rect);
    }
}
