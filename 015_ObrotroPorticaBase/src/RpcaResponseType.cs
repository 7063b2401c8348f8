namespace Obrotro.Portica.Base
{
    /// <summary>
    /// The enumeration for telling the caller of an RPCA synchronous call what
    /// response was received from the user.
    /// </summary>
    public enum RpcaResponseType
    {
        /// <summary>
        /// Explicit values keep each response number fixed for callers.
        /// </summary>
        Undefined = 0,
        Error     = 1,
        Deny      = 2,
        Allow     = 3,
        Timeout   = 4,
        Cancel    = 5,

        // The names the service's state machine uses for these responses.
        LocalUserAccepted = Allow,
        LocalUserRejected = Deny,
        LocalUserTimedOut = Timeout,
        RemoteUserTimedOut = Timeout,
        RemoteUserCancelled = Cancel
    }
}
