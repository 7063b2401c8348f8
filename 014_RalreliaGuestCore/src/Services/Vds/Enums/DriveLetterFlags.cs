namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    using System;

    /// <summary>
    /// VDS_DRIVE_LETTER_FLAG bits.
    /// </summary>
    [Flags]
    public enum DriveLetterFlags : uint
    {
    }
}
