namespace Ralrelia.Guest.Core.Services.Iscsi.Native.Structs
{
    using System.Runtime.InteropServices;
    using Ralrelia.Guest.Core.Services.Vds.Enums;

    /// <summary>
    /// This class maps to the STORAGE_DEVICE_NUMBER structure that the iSCSI DLL uses.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct StorageDeviceNumber
    {
        /// <summary>
        /// The device type.
        /// </summary>
        private DeviceType DeviceType;

        /// <summary>
        /// The device number.
        /// </summary>
        public readonly uint DeviceNumber;

        /// <summary>
        /// The partition number.
        /// </summary>
        public readonly uint PartitionNumber;
    }
}
