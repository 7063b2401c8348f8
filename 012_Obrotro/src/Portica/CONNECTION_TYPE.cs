namespace Obrotro.Portica
{
    /// <summary>
    /// How a connection reaches this machine, as the broker is told: straight to the listener, or
    /// through a rendezvous gateway.
    /// </summary>
    internal enum CONNECTION_TYPE
    {
        CONNECTION_TYPE_DIRECT = 0,
        CONNECTION_TYPE_RENDEZVOUS = 1
    }
}
