namespace Obrotro.Portica.ICA
{
    internal enum AADSSONINFOTYPE
    {
        AADSSONINFOTYPE_NONCE = 0
    }

    /// <summary>
    /// Action taken when a connection is broken.
    /// </summary>
    internal enum BROKENBEHAVIOURCLASS
    {
        DISCONNECT = 0,
        RESET = 1,
        LOGOFF = 2
    }

    /// <summary>
    /// Reason a connection is broken.
    /// </summary>
    internal enum BROKENCLASS
    {
        /// <summary>
        /// Values start at 0x10000 rather than zero, so a default zero is not a valid reason.
        /// </summary>
        Unknown = 0x10000,
        Unexpected = 0x10001,
        Disconnect = 0x10002,
        Terminate = 0x10003,
        DisconnectForAcrReconnection = 0x10004
    }
}
