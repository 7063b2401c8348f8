namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_VOLUME_STATUS of a volume.
    /// </summary>
    public enum VolumeStatus
    {
        Online = 1,
        Offline = 4,
    }
}
