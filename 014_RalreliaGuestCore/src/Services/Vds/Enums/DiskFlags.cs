namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    using System;

    /// <summary>
    /// VDS_DISK_FLAG bits of a disk.
    /// </summary>
    [Flags]
    public enum DiskFlags : uint
    {
        ReadOnly = 0x40,
    }
}
