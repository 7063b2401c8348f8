namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_VOLUME_PLEX_TYPE.
    /// </summary>
    public enum VolumePlexType
    {
    }
}
