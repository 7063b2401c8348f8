namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    using System;

    /// <summary>
    /// VDS_VOLUME_FLAG bits of a volume.
    /// </summary>
    [Flags]
    public enum VolumeFlags : uint
    {
        SystemVolume = 0x1,
        BootVolume = 0x2,
        Active = 0x4,
        ReadOnly = 0x8,
        Hidden = 0x10,
        CanExtend = 0x20,
        CanShrink = 0x40,
        NoDefaultDriveLetter = 0x20000,
        PermanentlyDismounted = 0x40000
    }
}
