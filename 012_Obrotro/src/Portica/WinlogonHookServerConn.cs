using System.Reflection;
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    /// <summary>
    /// Pipe connection for the Winlogon hook; every event is forwarded to the facade's WinlogonHook
    /// entry points.
    /// </summary>
    class WinlogonHookServerConn : CommunicationChannelServerConn
    {
        public WinlogonHookServerConn(CommunicationChannelsFacade communicationChannelsFacade) : base(communicationChannelsFacade)
        {
        }

        public WinlogonHookServerConn(
            CommunicationChannelsFacade communicationChannelsFacade,
            NPServer npServer)
            : base(communicationChannelsFacade, npServer)
        {
        }

        /// <summary>
        /// Per-instance copy that shares the template's facade.
        /// </summary>
        public override NPServerConnection Clone(NPServer npServer)
        {
            return new WinlogonHookServerConn(CommunicationChannelsFacade, npServer);
        }

        public override void OnConnectedIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Register before reading so the facade has this connection when the first message
            // arrives.
            CommunicationChannelsFacade.WinlogonHookRegister(this);
            ReadMessage(new Message());
            functionTrace.Exit();
        }

        public override void OnReadMessage(Message message)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Reading again after each message keeps one read pending.
            CommunicationChannelsFacade.WinlogonHookReceiveMessage(this, message);
            ReadMessage(new Message());
            functionTrace.Exit();
        }

        public override void OnWriteMessage(Message message)
        {
        }

        public override void OnDisconnectingIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            CommunicationChannelsFacade.WinlogonHookUnregister(this);
            functionTrace.Exit();
        }
    }
}
