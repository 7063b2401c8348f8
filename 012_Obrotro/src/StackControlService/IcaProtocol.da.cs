namespace Obrotro.StackControlService
{
    /// <summary>
    /// This is a separate type from the one in StackControlCallback, though its values match. Keep
    /// the order in step with the native enum.
    /// </summary>
    public enum IP_ADDRESS_TYPE
    {
        IP_ADDRESS_TYPE_IPV4,
        IP_ADDRESS_TYPE_IPV6,
        IP_ADDRESS_TYPE_FQDN
    }

    public enum HDX_OVER_UDP
    {
        USE_TCP,
        USE_UDP,
        UDP_WITH_FALLBACK_TO_TCP
    }

    /// <summary>
    /// The service's own copy of the protocol enum: the callback one's values, and UNKNOWN after
    /// them for a broker that names no protocol.
    /// </summary>
    public enum PROTOCOL_TYPE
    {
        PROTOCOL_TYPE_CONSOLE,
        PROTOCOL_TYPE_ICA,
        PROTOCOL_TYPE_RDP,
        PROTOCOL_TYPE_UNKNOWN
    }
}
