namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_VOLUME_TYPE.
    /// </summary>
    public enum VolumeType
    {
        Unknown = 0,
        Simple = 10,
        Span = 11,
        Stripe = 12,
        Mirror = 13,
        Parity = 14
    }
}
