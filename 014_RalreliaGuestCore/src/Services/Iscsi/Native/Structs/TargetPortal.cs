namespace Ralrelia.Guest.Core.Services.Iscsi.Native.Structs
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// This class maps to the ISCSI_TARGET_PORTALW struct that the iSCSI DLL uses. It is a class,
    /// because the calls take it by pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal class TargetPortal
    {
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
