using System.Reflection;
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    /// <summary>
    /// Pipe connection for the single sign-on credential provider; every event is forwarded to the
    /// facade's Authenticator entry points.
    /// </summary>
    class SSOnCpServerConn : CommunicationChannelServerConn
    {
        public SSOnCpServerConn(CommunicationChannelsFacade communicationChannelsFacade) : base(communicationChannelsFacade)
        {
        }

        public SSOnCpServerConn(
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
            return new SSOnCpServerConn(CommunicationChannelsFacade, npServer);
        }

        public override void OnConnectedIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Register before reading so the facade has this connection when the first message
            // arrives.
            CommunicationChannelsFacade.AuthenticatorRegister(this);
            ReadMessage(new Message());
            functionTrace.Exit();
        }

        public override void OnReadMessage(Message message)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Reading again after each message keeps one read pending.
            CommunicationChannelsFacade.AuthenticatorReceiveMessage(this, message);
            ReadMessage(new Message());
            functionTrace.Exit();
        }

        public override void OnWriteMessage(Message message)
        {
        }

        public override void OnDisconnectingIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            CommunicationChannelsFacade.AuthenticatorUnregister(this);
            functionTrace.Exit();
        }
    }
}
