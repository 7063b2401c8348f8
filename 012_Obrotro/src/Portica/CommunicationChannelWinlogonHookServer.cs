using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    /// <summary>
    /// Owns the pipe of the Winlogon hook, which runs as LocalSystem in Winlogon.
    /// </summary>
    class CommunicationChannelWinlogonHookServer : CommunicationChannelServer
    {
        public CommunicationChannelWinlogonHookServer()
            : base(new WinlogonHookServerConn(Singleton<CommunicationChannelsFacade>.Instance), "CtxPicaSvcWinlogonHook", true)
        {
        }
    }
}
