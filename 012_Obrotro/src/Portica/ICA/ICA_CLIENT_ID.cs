namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Identity of the connected client that the display is switched to.
    /// </summary>
    internal struct ICA_CLIENT_ID
    {
        public string Name;
        public ushort ProductId;
        public uint SerialNumber;
    }
}
