namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    using System;

    /// <summary>
    /// VDS_FILE_SYSTEM_FLAG bits.
    /// </summary>
    [Flags]
    public enum FileSystemFlags : uint
    {
    }
}
