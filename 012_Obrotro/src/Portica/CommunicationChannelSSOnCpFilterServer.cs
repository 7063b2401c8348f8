using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    /// <summary>
    /// Owns the pipe of the credential provider filter, which LogonUI hosts as LocalSystem and which
    /// hands on the brokered remote-session ticket.
    /// </summary>
    class CommunicationChannelSSOnCpFilterServer : CommunicationChannelServer
    {
        public CommunicationChannelSSOnCpFilterServer()
            : base(new SSOnCpFilterServerConn(Singleton<CommunicationChannelsFacade>.Instance), "CtxPicaSvcSSOnCpFilter", true)
        {
        }
    }
}
