namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Transport of a connection as NETWORKCONFIG2W reports it, the values of IcaTransportProtocol.
    /// </summary>
    internal enum TRANSPORT_TYPE
    {
        Transport_Type_TCP = IcaTransportProtocol.IcaTransportTCP,
        Transport_Type_EDT = IcaTransportProtocol.IcaTransportEDT
    }
}
