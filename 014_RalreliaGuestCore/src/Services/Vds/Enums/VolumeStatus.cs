namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_VOLUME_STATUS of a volume.
    /// </summary>
    public enum VolumeStatus
    {
        Unknown = 0,
        Online = 1,
        NoMedia = 3,
        Offline = 4,
        Failed = 5
    }
}
