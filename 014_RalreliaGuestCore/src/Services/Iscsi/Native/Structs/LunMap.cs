namespace Ralrelia.Guest.Core.Services.Iscsi.Native.Structs
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// This structure maps to the ISCSI_LUN_MAPPING struct that the iSCSI DLL uses.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct LunMap
    {
        /// <summary>
        /// The OsLUN.
        /// </summary>
        public uint OsLUN;

        /// <summary>
        /// The TargetLUN.
        /// </summary>
        public ulong TargetLUN;
    }
}
