/*
 * Handles one EuemRelay pipe client and passes its traffic to the shared facade. A client that
 * connects is registered and gets a read queued. Each message read is forwarded, and another read
 * is queued, so reads run one after another. When the client disconnects, it is unregistered.
 * Writes need no follow-up.
 */
using System.Reflection;
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    class EuemRelayServerConn : CommunicationChannelServerConn
    {
        public EuemRelayServerConn(CommunicationChannelsFacade communicationChannelsFacade) : base(communicationChannelsFacade)
        {
        }

        public EuemRelayServerConn(
            CommunicationChannelsFacade communicationChannelsFacade,
            NPServer npServer)
            : base(communicationChannelsFacade, npServer)
        {
        }

        /// <summary>
        /// Copies the facade into a new connection bound to the given server.
        /// </summary>
        public override NPServerConnection Clone(NPServer npServer)
        {
            return new EuemRelayServerConn(CommunicationChannelsFacade, npServer);
        }

        public override void OnConnectedIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Registration comes before the first read is queued, so the facade knows this
            // connection before any of its messages are passed on.
            CommunicationChannelsFacade.EuemRelayRegister(this);
            ReadMessage(new Message());
            functionTrace.Exit();
        }

        public override void OnReadMessage(Message message)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            CommunicationChannelsFacade.EuemRelayReceiveMessage(this, message);
            // A fresh Message is queued each time instead of reusing the one just handed to the
            // facade; without this call no further messages would be read.
            ReadMessage(new Message());
            functionTrace.Exit();
        }

        public override void OnWriteMessage(Message message)
        {
        }

        /// <summary>
        /// Removes this connection from the facade so it no longer counts as a live relay.
        /// </summary>
        public override void OnDisconnectingIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            CommunicationChannelsFacade.EuemRelayUnregister(this);
            functionTrace.Exit();
        }
    }
}
