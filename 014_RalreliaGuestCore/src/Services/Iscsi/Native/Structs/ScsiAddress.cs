namespace Ralrelia.Guest.Core.Services.Iscsi.Native.Structs
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// This class maps to the SCSI_ADDRESS structure that the iSCSI DLL uses.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct ScsiAddress
    {
        /// <summary>
        /// The Length.
        /// </summary>
        public uint Length;

        /// <summary>
        /// The PortNumber.
        /// </summary>
        public byte PortNumber;

        /// <summary>
        /// The PathId.
        /// </summary>
        public byte PathId;

        /// <summary>
        /// The TargetId.
        /// </summary>
        public byte TargetId;

        /// <summary>
        /// The Lun.
        /// </summary>
        public byte Lun;
    }
}
