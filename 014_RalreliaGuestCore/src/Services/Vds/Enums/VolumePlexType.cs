namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_VOLUME_PLEX_TYPE.
    /// </summary>
    public enum VolumePlexType
    {
        Unknown = 0,
        Simple = 10,
        Span = 11,
        Stripe = 12,
        Parity = 14
    }
}
