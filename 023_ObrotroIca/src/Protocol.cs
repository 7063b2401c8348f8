namespace Obrotro.Ica
{
    /// <summary>
    /// The protocol recorded in the session parameters (SessionParametersAccessors
    /// ProtocolType): the first three numbered as the Windows terminal server client protocol
    /// types. The service names a protocol in several ways; each name is one of these.
    /// </summary>
    public enum Protocol
    {
        /// <summary>The session is used at the machine's own console.</summary>
        Console = 0,
        PROTOCOL_CONSOLE = Console,
        IcaConsoleProtocol = Console,
        Local = Console,

        /// <summary>A remote ICA client is connected.</summary>
        Ica = 1,
        Ica_Label_ICA_Protocol = Ica,
        IcaPicaProtocol = Ica,
        IcaRemoteSessionProtocol = Ica,
        VD_ICA = Ica,
        Net = Ica,

        /// <summary>A remote RDP client is connected.</summary>
        Rdp = 2,
        PROTOCOL_RDP = Rdp,

        /// <summary>No client is connected.</summary>
        None = 3,
        IcaNoProtocol = None,

        /// <summary>The client was refused and stays disconnected until it reconnects automatically.</summary>
        DisUntilAutoReconnect = 4,
    }
}
