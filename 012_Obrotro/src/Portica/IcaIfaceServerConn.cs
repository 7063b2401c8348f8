/*
 * Represents one IcaIface pipe client and routes everything it sends to the shared facade.
 * Connecting registers it and starts a read. Each completed read is forwarded, and then another
 * read begins. Disconnecting unregisters it. The write callback is left empty.
 */
using System.Reflection;
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    class IcaIfaceServerConn : CommunicationChannelServerConn
    {
        public IcaIfaceServerConn(CommunicationChannelsFacade communicationChannelsFacade) : base(communicationChannelsFacade)
        {
        }

        public IcaIfaceServerConn(
            CommunicationChannelsFacade communicationChannelsFacade,
            NPServer npServer)
            : base(communicationChannelsFacade, npServer)
        {
        }

        /// <summary>
        /// The new connection keeps this facade and is tied to npServer.
        /// </summary>
        public override NPServerConnection Clone(NPServer npServer)
        {
            return new IcaIfaceServerConn(CommunicationChannelsFacade, npServer);
        }

        public override void OnConnectedIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Register first, then start reading, so the facade already holds this connection when
            // messages arrive.
            CommunicationChannelsFacade.IcaIfaceRegister(this);
            ReadMessage(new Message());
            functionTrace.Exit();
        }

        public override void OnReadMessage(Message message)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            CommunicationChannelsFacade.IcaIfaceReceiveMessage(this, message);
            // Each message goes to the facade before the next read is queued, and each read gets
            // its own new Message.
            ReadMessage(new Message());
            functionTrace.Exit();
        }

        public override void OnWriteMessage(Message message)
        {
        }

        /// <summary>
        /// Drops the connection from the facade when the client goes away.
        /// </summary>
        public override void OnDisconnectingIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            CommunicationChannelsFacade.IcaIfaceUnregister(this);
            functionTrace.Exit();
        }
    }
}
