namespace Ralrelia.Guest.Core.Services.Iscsi.Native.Enums
{
    using System;

    /// <summary>
    /// These values map to the ISCSI_LOGON_OPTIONS_FIELDS constants that the iSCSI DLL uses.
    /// </summary>
    [Flags]
    internal enum LogonOptionFields
    {
        /// <summary>
        /// No fields set.
        /// </summary>
        None = 0,

        /// <summary>
        /// Header digest field set.
        /// </summary>
        HeaderDigest = 0b000_0001,

        /// <summary>
        /// Data digest field set.
        /// </summary>
        DataDigest = 0b000_0010,

        /// <summary>
        /// Maximum connections field set.
        /// </summary>
        MaximumConnections = 0b000_0100,

        /// <summary>
        /// Default time to wait field set.
        /// </summary>
        DefaultTime2Wait = 0b000_1000,

        /// <summary>
        /// Default time to retain field set.
        /// </summary>
        DefaultTime2Retain = 0b001_0000,

        /// <summary>
        /// Username field set.
        /// </summary>
        Username = 0b010_0000,

        /// <summary>
        /// Password field set.
        /// </summary>
        Password = 0b100_0000,

        /// <summary>
        /// Field authentication type set.
        /// </summary>
        AuthType = 0b1000_0000
    }
}
