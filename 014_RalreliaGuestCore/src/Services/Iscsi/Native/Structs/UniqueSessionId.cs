namespace Ralrelia.Guest.Core.Services.Iscsi.Native.Structs
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    /// <summary>
    /// This class maps to the ISCSI_UNIQUE_SESSION_ID structure that the iSCSI DLL uses.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct UniqueSessionId
    {
        /// <summary>
        ///  The adapter assigned session unique ID.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2235:MarkAllNonSerializableFieldsAsNonSerializable", Justification = "These fields are only marsheled and never serialized.")]
        public ulong AdapterUnique;

        /// <summary>
        /// The adapter specific session ID, a WMI 64-bit handle on the iSCSI adapter.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2235:MarkAllNonSerializableFieldsAsNonSerializable", Justification = "These fields are only marsheled and never serialized.")]
        public ulong AdapterSpecific;
    }
}
