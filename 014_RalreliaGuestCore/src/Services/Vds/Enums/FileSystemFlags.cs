namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    using System;

    /// <summary>
    /// VDS_FILE_SYSTEM_FLAG bits.
    /// </summary>
    [Flags]
    public enum FileSystemFlags : uint
    {
        SupportFormat = 0x1,
        SupportQuickFormat = 0x2,
        SupportCompress = 0x4,
        SupportSpecifyLabel = 0x8,
        SupportMountPoint = 0x10,
        SupportRemovableMedia = 0x20,
        SupportExtend = 0x40
    }
}
