namespace Ralrelia.Guest.Core.Services.Iscsi.Native.Structs
{
    using System;
    using System.Runtime.InteropServices;
    using Ralrelia.Guest.Core.Services.Iscsi.Native.Enums;

    /// <summary>
    /// This structure maps to the ISCSI_LOGIN_OPTIONS struct that the iSCSI DLL uses.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct LoginOptions
    {
        /// <summary>
        /// The current version.
        /// </summary>
        public uint Version;

        /// <summary>
        /// Which fields need to be set.
        /// </summary>
        public LogonOptionFields InformationSpecified;

        /// <summary>
        /// Login flags.
        /// </summary>
        public LoginFlags LoginFlags;

        /// <summary>
        /// The type of authertication.
        /// </summary>
        public AuthType AuthType;

        /// <summary>
        /// The header digest type.
        /// </summary>
        public DigestType HeaderDigest;

        /// <summary>
        /// The data digest type.
        /// </summary>
        public DigestType DataDigest;

        /// <summary>
        /// The maximum number of connections.
        /// </summary>
        public uint MaximumConnections;

        /// <summary>
        /// The default time to wait.
        /// </summary>
        public uint DefaultTime2Wait;

        /// <summary>
        /// The default time to retain.
        /// </summary>
        public uint DefaultTime2Retain;

        /// <summary>
        /// The username length.
        /// </summary>
        public int UsernameLength;

        /// <summary>
        /// The password length.
        /// </summary>
        public int PasswordLength;

        /// <summary>
        /// The username.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public string Username;

        /// <summary>
        /// The password.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public string Password;
    }
}
