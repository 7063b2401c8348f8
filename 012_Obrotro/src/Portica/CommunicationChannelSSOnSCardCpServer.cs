using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    /// <summary>
    /// Owns the pipe of the smart-card single sign-on credential provider, which LogonUI hosts as
    /// LocalSystem.
    /// </summary>
    class CommunicationChannelSSOnSCardCpServer : CommunicationChannelServer
    {
        public CommunicationChannelSSOnSCardCpServer()
            : base(new SSOnSCardCpServerConn(Singleton<CommunicationChannelsFacade>.Instance), "CtxPicaSvcSSOnSCardCp", true)
        {
        }
    }
}
