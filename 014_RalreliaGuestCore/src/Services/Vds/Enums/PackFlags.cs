namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    using System;

    /// <summary>
    /// VDS_PACK_FLAG bits.
    /// </summary>
    [Flags]
    public enum PackFlags : uint
    {
        Newest = 0x1,
        Oldest = 0x2,
        Skipped = 0x4,
        OnlineError = 0x8
    }
}
