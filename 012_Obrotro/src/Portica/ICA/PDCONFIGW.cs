using System.Runtime.InteropServices;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// One protocol driver slot of WSCONFIGW. Slot 0 carries the transport driver and the port the
    /// listener binds to; unused slots stay zeroed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct PDCONFIGW
    {
        public PDCREATEW Create;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct PDCREATEW
        {
            public SDCLASS SdClass;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.DLL_NAME_LENGTH + 1)]
            public string PdName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.DLL_NAME_LENGTH + 1)]
            public string PdDll;
            public uint PdFlag;
            public uint OutBufLength;
            public uint OutBufCount;
            public uint OutBufDelay;
            public uint InteractiveDelay;
            public uint PortNumber;
        }
    }
}
