namespace Ralrelia.Guest.Core.Services.Iscsi.Native.Structs
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// This structure maps to the ISCSI_TARGET_PORTAL_GROUPW struct that the iSCSI DLL uses, with
    /// room for one portal.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct TargetPortalGroup
    {
        /// <summary>
        /// The number of portals.
        /// </summary>
        public uint Count;

        /// <summary>
        /// The symbolic name of the portal.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string SymbolicName;

        /// <summary>
        /// The IP address or DNS name of the portal.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string Address;

        /// <summary>
        /// The TCP port.
        /// </summary>
        public ushort Socket;
    }
}
