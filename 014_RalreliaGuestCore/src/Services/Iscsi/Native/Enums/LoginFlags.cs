namespace Ralrelia.Guest.Core.Services.Iscsi.Native.Enums
{
    using System;

    /// <summary>
    /// These values map to the ISCSI_LOGIN_FLAGS constants that the iSCSI DLL uses.
    /// </summary>
    [Flags]
    public enum LoginFlags
    {
        /// <summary>
        /// Require IPsec.
        /// </summary>
        RequireIpsec = 0b0000001,

        /// <summary>
        /// Multi-path is enabled.
        /// </summary>
        MultiPathEnabled = 0b0000010,

        /// <summary>
        /// Reserved.
        /// </summary>
        [Obsolete]
        Reserved1 = 0b0000100,

        /// <summary>
        /// Allow portal hopping.
        /// </summary>
        AllowPortalHopping = 0b0001000,

        /// <summary>
        /// Use a response to a radius challenge.
        /// </summary>
        UseRadiusResponse = 0b0010000,

        /// <summary>
        /// Use a radius verification response.
        /// </summary>
        UseRadiusVerification = 0b0100000
    }
}
