namespace Ralrelia.Guest.Core.Services.Iscsi.Native.Enums
{
    using System;

    /// <summary>
    /// These values map to the ISCSI_SECURITY_FLAGS constants that the iSCSI DLL uses.
    /// </summary>
    [Flags]
    internal enum SecurityFlags : ulong
    {
        /// <summary>
        /// No flags.
        /// </summary>
        None = 0,

        /// <summary>
        /// Tunnel mode is preferred.
        /// </summary>
        TunnelModePreferred = 0b0000000_1000000,

        /// <summary>
        /// Transport mode is preferred.
        /// </summary>
        TransportModePreferred = 0b0000000_0100000,

        /// <summary>
        /// Perfect forward security is enabled.
        /// </summary>
        PfsEnabled = 0b0000000_0010000,

        /// <summary>
        /// Aggressive mode is enabled.
        /// </summary>
        AggressiveModeEnabled = 0b0000000_0001000,

        /// <summary>
        /// Main mode is enabled.
        /// </summary>
        MainModeEnabled = 0b0000000_0000100,

        /// <summary>
        /// IKE and IPsec are enabled.
        /// </summary>
        IkeIpsecEnabled = 0b0000000_0000010,

        /// <summary>
        /// Valid version.
        /// </summary>
        Valid = 0b0000000_0000001
    }
}
