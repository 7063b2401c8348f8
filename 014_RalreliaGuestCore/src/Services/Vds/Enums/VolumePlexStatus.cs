namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_VOLUME_PLEX_STATUS.
    /// </summary>
    public enum VolumePlexStatus
    {
        Unknown = 0,
        Online = 1,
        NoMedia = 3,
        Failed = 5
    }
}
