using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    /// <summary>
    /// Owns the pipe of the user agent, which runs as the session's user; the session state machine
    /// grants that user access through NPServer while the user is logged on.
    /// </summary>
    class CommunicationChannelUserAgentServer : CommunicationChannelServer
    {
        public CommunicationChannelUserAgentServer()
            : base(new UserAgentServerConn(Singleton<CommunicationChannelsFacade>.Instance), "CtxPicaSvcUserAgent", false)
        {
        }
    }
}
