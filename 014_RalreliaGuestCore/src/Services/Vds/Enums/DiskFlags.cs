namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    using System;

    /// <summary>
    /// VDS_DISK_FLAG bits of a disk.
    /// </summary>
    [Flags]
    public enum DiskFlags : uint
    {
        AudioCd = 0x1,
        HotSpare = 0x2,
        ReserveCapable = 0x4,
        Masked = 0x8,
        StyleConvertible = 0x10,
        Clustered = 0x20,
        ReadOnly = 0x40,
        SystemDisk = 0x80,
        BootDisk = 0x100
    }
}
