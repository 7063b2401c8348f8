namespace Ralrelia.Guest.Core.Services.Iscsi.Native.Structs
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// This class maps to the ISCSI_DEVICE_ON_SESSION structure that the iSCSI DLL uses.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DeviceOnSession
    {
        /// <summary>
        /// The InitiatorName.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string InitiatorName;

        /// <summary>
        /// The TargetName.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 224)]
        public string TargetName;

        /// <summary>
        /// The ScsiAddress.
        /// </summary>
        public ScsiAddress ScsiAddress;

        /// <summary>
        /// The DeviceInterfaceType.
        /// </summary>
        public Guid DeviceInterfaceType;

        /// <summary>
        /// The DeviceInterfaceName.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string DeviceInterfaceName;

        /// <summary>
        /// The LegacyName.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string LegacyName;

        /// <summary>
        /// The StorageDeviceNumber structure.
        /// </summary>
        public StorageDeviceNumber StorageDeviceNumber;

        /// <summary>
        /// The DeviceInstance.
        /// </summary>
        public uint DeviceInstance;
    }
}
