using System.Runtime.InteropServices;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Winstation configuration handed by ref to the connection waits, accept and rendezvous
    /// calls: creation limits, the protocol driver slots, the winstation driver settings and the
    /// OEM id. Pd must hold MAX_PDCONFIG entries and Config.OEMId.id OEMID_LENGTH characters before
    /// it is marshalled; strings longer than their field are cut by the marshaller.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WSCONFIGW
    {
        /// <summary>
        /// With LayoutKind.Sequential the declaration order sets the native offsets, so the fields
        /// here and in the nested structs must not be reordered or dropped.
        /// </summary>
        public WINSTATIONCREATEW Create;
        /// <summary>
        /// A ByValArray must hold exactly SizeConst elements when marshalled. A shorter or null
        /// array fails at the call, not here.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = NativeConstants.MAX_PDCONFIG)]
        public PDCONFIGW[] Pd;
        public WDCONFIGW Wd;
        public WINSTATIONCONFIGW Config;

        [StructLayout(LayoutKind.Sequential)]
        public struct WINSTATIONCREATEW
        {
            public uint fEnableWinStation;
            public uint MaxInstanceCount;
        }

        /// <summary>
        /// Priority, Buffering and Bandwidth hold NUL-separated lists of virtual channel entries.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WDCONFIGW
        {
            /// <summary>
            /// The +1 leaves room for the terminating NUL, so at most DLL_NAME_LENGTH characters
            /// reach native code.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.DLL_NAME_LENGTH + 1)]
            public string WdName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.DLL_NAME_LENGTH + 1)]
            public string WdDLL;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.WDPREFIX_LENGTH + 1)]
            public string WdPrefix;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.FARM_NAME_LENGTH + 1)]
            public string FarmName;
            public uint WdFlag;
            public uint WdInputBufferLength;
            public uint IMEFileRemap;
            public uint ModifyUnicodeKeyboard;
            public uint UnicodeInjectionFlag;
            public uint CookieMaxSize;
            public uint CookieQueryTimeout;
            public uint MaxLargeLVBMemSize;
            public uint MaxLargeLVBMemNum;
            public uint MaxServerLVB;
            /// <summary>
            /// A ushort between uint fields is padded to 4 bytes by the sequential layout before
            /// ThinWireFlags.
            /// </summary>
            public ushort ReducerOverrideMask;
            public uint ThinWireFlags;
            /// <summary>
            /// These three fields have no +1, so the marshaller's terminator takes one of the
            /// SizeConst characters. The whole NUL-separated list must fit in SizeConst - 1.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.VCPRIORITY_LENGTH)]
            public string Priority;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.VCBUFFERING_LENGTH)]
            public string Buffering;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.VCBANDWIDTH_LENGTH)]
            public string Bandwidth;
            public uint TWFlowCtrlTimeout;
            public uint CDMFlowCtrlTimeout;
            public uint CPMFlowCtrlTimeout;
            public uint SessionBandwidthCap;
            public uint LineLoadingPercent;
            public uint MaxICAPacketLength;
            public uint CongestionMonitoring;
            public uint V3MediumThresholdKbitsPerSec;
            public uint V3HeavyThresholdKbitsPerSec;
            public uint ActiveLatencyPeriodInSeconds;
            public uint DriveOptimizeDisable;
            public uint DirectoryCachingTimeoutInMs;
            public uint StartThreshold;
            public uint StopThreshold;
            public uint EnableMouseFeedback;
            public uint CredentialsQueryTimeout;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WINSTATIONCONFIGW
        {
            public OEM_ID OEMId;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct OEM_ID
        {
            /// <summary>
            /// A char array, not a string, so no terminator is added. With CharSet.Unicode each
            /// element is 2 bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = NativeConstants.OEMID_LENGTH)]
            public char[] id;
        }
    }
}
