using System;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// Free space on a disk (VDS_DISK_FREE_EXTENT); offset and size in bytes.
    /// </summary>
    public struct DiskFreeExtent
    {
        public Guid DiskId;
        public ulong Offset;
        public ulong Size;
    }
}
