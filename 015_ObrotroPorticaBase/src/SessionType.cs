namespace Obrotro.Portica.Base
{
    /// <summary>
    /// To distinguish the session types parameter.
    /// </summary>
    public enum SessionType
    {
        /// <summary>
        /// Not set.
        /// </summary>
        SessionTypeUndefined,

        /// <summary>
        /// Console session.
        /// </summary>
        SessionTypeConsole,

        /// <summary>
        /// Remote console.
        /// </summary>
        SessionTypeRemoteConsole,

        /// <summary>
        /// Remote session.
        /// </summary>
        SessionTypeRemoteSession
    }

}
