namespace Obrotro.GroupPolicy.GpfxObjects
{
    /// <summary>
    /// IcaMiscellaneaAccessors.HDXAdaptiveTransport, numbered as the stack control service's
    /// HDX_OVER_UDP that the broker agent hands it on as (0 is USE_TCP).
    /// </summary>
    public enum HdxDataTransportEnum
    {
        TCP_ONLY = 0,
    }
}
