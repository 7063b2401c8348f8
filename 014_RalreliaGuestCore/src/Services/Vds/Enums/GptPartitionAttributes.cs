namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    using System;

    /// <summary>
    /// The GPT_ATTRIBUTE bits of a GPT partition.
    /// </summary>
    [Flags]
    public enum GptPartitionAttributes : ulong
    {
        PlatformRequired = 0x0000000000000001,
        ReadOnly = 0x1000000000000000,
        ShadowCopy = 0x2000000000000000,
        Hidden = 0x4000000000000000,
        NoDriveLetter = 0x8000000000000000
    }
}
