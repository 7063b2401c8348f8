namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    using System;

    /// <summary>
    /// VDS_FILE_SYSTEM_FORMAT_SUPPORT_FLAG bits.
    /// </summary>
    [Flags]
    public enum FileSystemFormatSupportFlags : uint
    {
    }
}
