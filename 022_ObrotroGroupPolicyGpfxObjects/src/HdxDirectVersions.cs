namespace Obrotro.GroupPolicy.GpfxObjects
{
    /// <summary>
    /// The HDX Direct versions the service triggers; a forced version outside this range falls
    /// back to version 1.
    /// </summary>
    public enum HdxDirectVersions
    {
        HDXDirect_UdpFallback = 1,
        HDXDirect_TcpTransport = 2,
    }
}
