namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    using System;

    /// <summary>
    /// VDS_VOLUME_FLAG bits of a volume.
    /// </summary>
    [Flags]
    public enum VolumeFlags : uint
    {
        PermanentlyDismounted = 0x40000
    }
}
