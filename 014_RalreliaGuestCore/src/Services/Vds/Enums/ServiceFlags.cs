namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    using System;

    /// <summary>
    /// VDS_SERVICE_FLAG bits.
    /// </summary>
    [Flags]
    public enum ServiceFlags : uint
    {
        SupportDynamic = 0x1,
        SupportFaultTolerant = 0x2,
        SupportGpt = 0x4,
        SupportDynamic1394 = 0x8,
        ClusterServiceConfigured = 0x10,
        AutoMountOff = 0x20,
        OsUninstallValid = 0x40,
        Efi = 0x80
    }
}
