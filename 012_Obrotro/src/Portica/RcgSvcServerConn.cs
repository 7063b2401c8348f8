/*
 * Connects one RcgSvc pipe client to the facade. The connection registers on connect and then
 * keeps exactly one read outstanding. Each incoming message is forwarded before the next read is
 * queued. It unregisters on disconnect and takes no action when a write finishes.
 */
using System.Reflection;
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    class RcgSvcServerConn : CommunicationChannelServerConn
    {
        public RcgSvcServerConn(CommunicationChannelsFacade communicationChannelsFacade) : base(communicationChannelsFacade)
        {
        }

        public RcgSvcServerConn(
            CommunicationChannelsFacade communicationChannelsFacade,
            NPServer npServer)
            : base(communicationChannelsFacade, npServer)
        {
        }

        /// <summary>
        /// Produces a server-bound copy carrying the same facade.
        /// </summary>
        public override NPServerConnection Clone(NPServer npServer)
        {
            return new RcgSvcServerConn(CommunicationChannelsFacade, npServer);
        }

        public override void OnConnectedIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Registration comes before the first read, so the facade already knows this
            // connection.
            CommunicationChannelsFacade.RcgSvcRegister(this);
            ReadMessage(new Message());
            functionTrace.Exit();
        }

        public override void OnReadMessage(Message message)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            CommunicationChannelsFacade.RcgSvcReceiveMessage(this, message);
            // Without this new read, the connection would stop receiving after its first message.
            ReadMessage(new Message());
            functionTrace.Exit();
        }

        public override void OnWriteMessage(Message message)
        {
        }

        /// <summary>
        /// Undoes the registration done in OnConnectedIO.
        /// </summary>
        public override void OnDisconnectingIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            CommunicationChannelsFacade.RcgSvcUnregister(this);
            functionTrace.Exit();
        }
    }
}
