namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Rendezvous protocol version of a connection; 0 means it did not come through rendezvous.
    /// </summary>
    internal enum RDVZVERSION
    {
        RDVZVERSION_DIRECT_V1 = 1,
        RDVZVERSION_BACKHAUL_V2 = 2
    }
}
