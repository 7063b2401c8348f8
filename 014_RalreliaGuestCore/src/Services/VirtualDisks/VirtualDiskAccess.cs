using System;

namespace Ralrelia.Guest.Core.Services.VirtualDisks
{
    /// <summary>
    /// Composite values are unions of the single bits: All is 0x003f0000, Read is GetInfo, Detach
    /// and ReadOnly.
    /// </summary>
    [Flags]
    public enum VirtualDiskAccess
    {
        None = 0,
        // ReSharper disable InconsistentNaming
        ReadOnly = 0x00010000,
        ReadWrite = 0x00020000,
        Detach = 0x00040000,
        GetInfo = 0x00080000,
        Create = 0x00100000,
        MetaOps = 0x00200000,
        Read = 0x000d0000,
        All = 0x003f0000,
        /// <summary>
        /// Writable combines ReadWrite, Create and MetaOps.
        /// </summary>
        Writable = 0x00320000,
        /// <summary>
        /// With GetInfo, so the device path of the attached disk can be read.
        /// </summary>
        AttachReadOnly = ReadOnly | GetInfo,
        DetachReadWrite = ReadWrite | Detach | GetInfo
        // ReSharper restore InconsistentNaming
    }
}
