namespace Ralrelia.Guest.Core.Services.Iscsi.Native.Structs
{
    using System;
    using System.Runtime.InteropServices;
    using Ralrelia.Guest.Core.Services.Iscsi.Native.Enums;

    /// <summary>
    /// This class maps to the IKE_AUTHENTICATION_INFORMATION struct that the iSCSI DLL uses, with
    /// its pre-shared key member. It is a class, because the call takes it by pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal class IkeAuthenticationPreSharedKey
    {
        /// <summary>
        /// The authentication method.
        /// </summary>
        public IkeAuthenticationMethod AuthMethod;

        /// <summary>
        /// The IPsec security flags.
        /// </summary>
        public SecurityFlags SecurityFlags;

        /// <summary>
        /// The IkeIdentificationPayloadType of Id.
        /// </summary>
        public byte IdType;

        /// <summary>
        /// The length of Id in bytes.
        /// </summary>
        public uint IdLengthInBytes;

        /// <summary>
        /// The identification payload.
        /// </summary>
        public IntPtr Id;

        /// <summary>
        /// The length of Key in bytes.
        /// </summary>
        public uint KeyLengthInBytes;

        /// <summary>
        /// The pre-shared key.
        /// </summary>
        public IntPtr Key;
    }
}
