using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    /// <summary>
    /// Owns the pipe of the AAD single sign-on credential provider, which LogonUI hosts as
    /// LocalSystem.
    /// </summary>
    class CommunicationChannelSSOnAADCpServer : CommunicationChannelServer
    {
        public CommunicationChannelSSOnAADCpServer()
            : base(new SSOnAADCpServerConn(Singleton<CommunicationChannelsFacade>.Instance), "CtxPicaSvcSSOnAADCp", true)
        {
        }
    }
}
