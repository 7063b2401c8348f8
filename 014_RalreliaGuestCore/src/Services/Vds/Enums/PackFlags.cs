namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    using System;

    /// <summary>
    /// VDS_PACK_FLAG bits.
    /// </summary>
    [Flags]
    public enum PackFlags : uint
    {
    }
}
