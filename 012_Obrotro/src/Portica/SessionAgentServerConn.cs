/*
 * Ties one SessionAgent pipe client to the shared facade. On connect it registers with the facade
 * and queues a read. Each message read is passed to the facade, and then a new read is queued on a
 * fresh Message. On disconnect it unregisters. Finished writes are ignored.
 */
using System.Reflection;
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    class SessionAgentServerConn : CommunicationChannelServerConn
    {
        public SessionAgentServerConn(CommunicationChannelsFacade communicationChannelsFacade) : base(communicationChannelsFacade)
        {
        }

        public SessionAgentServerConn(
            CommunicationChannelsFacade communicationChannelsFacade,
            NPServer npServer)
            : base(communicationChannelsFacade, npServer)
        {
        }

        /// <summary>
        /// Gives a new connection for npServer that uses the same facade.
        /// </summary>
        public override NPServerConnection Clone(NPServer npServer)
        {
            return new SessionAgentServerConn(CommunicationChannelsFacade, npServer);
        }

        public override void OnConnectedIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // The facade receives this connection before any read is queued on it.
            CommunicationChannelsFacade.SessionAgentRegister(this);
            ReadMessage(new Message());
            functionTrace.Exit();
        }

        public override void OnReadMessage(Message message)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            CommunicationChannelsFacade.SessionAgentReceiveMessage(this, message);
            // Keeps reading for as long as the client stays connected; each pass uses its own
            // Message.
            ReadMessage(new Message());
            functionTrace.Exit();
        }

        public override void OnWriteMessage(Message message)
        {
        }

        /// <summary>
        /// Unregisters so the facade stops treating this as a live session agent connection.
        /// </summary>
        public override void OnDisconnectingIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            CommunicationChannelsFacade.SessionAgentUnregister(this);
            functionTrace.Exit();
        }
    }
}
