namespace Obrotro.GroupPolicy.GpfxObjects
{
    /// <summary>
    /// IcaMiscellaneaAccessors.HDXDirectMode: Enabled asks for the TCP transport version of HDX
    /// Direct, Legacy for the UDP fallback one.
    /// </summary>
    public enum HDXDirectModeEnum
    {
        Enabled = 0,
        Legacy = 1,
    }
}
