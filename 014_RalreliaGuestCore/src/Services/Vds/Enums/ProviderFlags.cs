namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    using System;

    /// <summary>
    /// VDS_PROVIDER_FLAG bits.
    /// </summary>
    [Flags]
    public enum ProviderFlags : uint
    {
        Dynamic = 0x1,
        InternalHardwareProvider = 0x2,
        OneDiskOnlyPerPack = 0x4,
        OnePackOnlineOnly = 0x8,
        VolumeSpaceMustBeContiguous = 0x10
    }
}
