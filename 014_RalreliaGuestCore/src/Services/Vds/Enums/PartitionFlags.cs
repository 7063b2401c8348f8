namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    using System;

    /// <summary>
    /// VDS_PARTITION_FLAG bits.
    /// </summary>
    [Flags]
    public enum PartitionFlags : uint
    {
    }
}
