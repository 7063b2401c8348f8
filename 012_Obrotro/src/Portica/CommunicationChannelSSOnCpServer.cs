using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    /// <summary>
    /// Owns the pipe of the single sign-on credential provider, which LogonUI hosts as LocalSystem.
    /// </summary>
    class CommunicationChannelSSOnCpServer : CommunicationChannelServer
    {
        public CommunicationChannelSSOnCpServer()
            : base(new SSOnCpServerConn(Singleton<CommunicationChannelsFacade>.Instance), "CtxPicaSvcSSOnCp", true)
        {
        }
    }
}
