namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    using System;

    /// <summary>
    /// VDS_FORMAT_OPTION_FLAGS, as IVdsVolumeMF3.FormatEx2 takes them.
    /// </summary>
    [Flags]
    public enum FormatOptions : uint
    {
        ForceFormat = 0x1,
        QuickFormat = 0x2,
    }
}
