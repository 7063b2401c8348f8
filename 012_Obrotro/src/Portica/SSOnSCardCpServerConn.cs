using System.Reflection;
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    /// <summary>
    /// Pipe connection for the smart-card credential provider; every event is forwarded to the
    /// facade's SCardAuthenticator entry points.
    /// </summary>
    class SSOnSCardCpServerConn : CommunicationChannelServerConn
    {
        public SSOnSCardCpServerConn(CommunicationChannelsFacade communicationChannelsFacade) : base(communicationChannelsFacade)
        {
        }

        public SSOnSCardCpServerConn(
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
            return new SSOnSCardCpServerConn(CommunicationChannelsFacade, npServer);
        }

        public override void OnConnectedIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Register before reading so the facade has this connection when the first message
            // arrives.
            CommunicationChannelsFacade.SCardAuthenticatorRegister(this);
            ReadMessage(new Message());
            functionTrace.Exit();
        }

        public override void OnReadMessage(Message message)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Reading again after each message keeps one read pending.
            CommunicationChannelsFacade.SCardAuthenticatorReceiveMessage(this, message);
            ReadMessage(new Message());
            functionTrace.Exit();
        }

        public override void OnWriteMessage(Message message)
        {
        }

        public override void OnDisconnectingIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            CommunicationChannelsFacade.SCardAuthenticatorUnregister(this);
            functionTrace.Exit();
        }
    }
}
