using System.Reflection;
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    /// <summary>
    /// Pipe connection for the user agent; every event is forwarded to the facade's UserAgent entry
    /// points.
    /// </summary>
    class UserAgentServerConn : CommunicationChannelServerConn
    {
        public UserAgentServerConn(CommunicationChannelsFacade communicationChannelsFacade) : base(communicationChannelsFacade)
        {
        }

        public UserAgentServerConn(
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
            return new UserAgentServerConn(CommunicationChannelsFacade, npServer);
        }

        public override void OnConnectedIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Register before reading so the facade has this connection when the first message
            // arrives.
            CommunicationChannelsFacade.UserAgentRegister(this);
            ReadMessage(new Message());
            functionTrace.Exit();
        }

        public override void OnReadMessage(Message message)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Reading again after each message keeps one read pending.
            CommunicationChannelsFacade.UserAgentReceiveMessage(this, message);
            ReadMessage(new Message());
            functionTrace.Exit();
        }

        public override void OnWriteMessage(Message message)
        {
        }

        public override void OnDisconnectingIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            CommunicationChannelsFacade.UserAgentUnregister(this);
            functionTrace.Exit();
        }
    }
}
