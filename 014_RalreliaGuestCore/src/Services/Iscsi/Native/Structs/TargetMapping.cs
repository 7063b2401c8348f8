namespace Ralrelia.Guest.Core.Services.Iscsi.Native.Structs
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// This class maps to the ISCSI_TARGET_MAPPINGW struct that the iSCSI DLL uses. It is a class,
    /// because the calls take it by pointer; null passes no mapping.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal class TargetMapping
    {
        /// <summary>
        /// The initiator name.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string InitiatorName;

        /// <summary>
        /// The target name.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 224)]
        public string TargetName;

        /// <summary>
        /// The OS device name.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string OsDeviceName;

        /// <summary>
        /// The session the mapping belongs to.
        /// </summary>
        public UniqueSessionId SessionId;

        /// <summary>
        /// The OS bus number.
        /// </summary>
        public uint OsBusNumber;

        /// <summary>
        /// The OS target number.
        /// </summary>
        public uint OsTargetNumber;

        /// <summary>
        /// The number of LUN mappings.
        /// </summary>
        public uint LunCount;

        /// <summary>
        /// The array of LunMap entries.
        /// </summary>
        public IntPtr LunList;
    }
}
