namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_VOLUME_PLEX_STATUS.
    /// </summary>
    public enum VolumePlexStatus
    {
    }
}
