namespace Ralrelia.Guest.Core.Services.Iscsi.Native.Enums
{
    using System;

    /// <summary>
    /// These values map to the ISCSI_TARGET_FLAGS constants that the iSCSI DLL uses.
    /// </summary>
    [Flags]
    internal enum TargetFlags
    {
        /// <summary>
        /// No override flags.
        /// </summary>
        None = 0,

        /// <summary>
        /// Static target is hidden.
        /// </summary>
        HideStaticTarget = 0x00000002,

        /// <summary>
        /// Merge target information.
        /// </summary>
        MergeTargetInformation = 0x00000004
    }
}
