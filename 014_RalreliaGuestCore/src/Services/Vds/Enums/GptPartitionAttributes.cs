namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    using System;

    /// <summary>
    /// The GPT_ATTRIBUTE bits of a GPT partition.
    /// </summary>
    [Flags]
    public enum GptPartitionAttributes : ulong
    {
    }
}
