/*
 * Serves one client of the FusChoiceDialogHook pipe by linking its life cycle to the facade. On
 * connect the connection registers itself and starts reading. Every message read goes to the
 * facade, and then the next read starts, so there is always one read pending. On disconnect the
 * connection unregisters. Finished writes cause no action.
 */
using System.Reflection;
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    class FusChoiceDialogHookServerConn : CommunicationChannelServerConn
    {
        public FusChoiceDialogHookServerConn(CommunicationChannelsFacade communicationChannelsFacade) : base(communicationChannelsFacade)
        {
        }

        public FusChoiceDialogHookServerConn(
            CommunicationChannelsFacade communicationChannelsFacade,
            NPServer npServer)
            : base(communicationChannelsFacade, npServer)
        {
        }

        /// <summary>
        /// Builds a connection bound to npServer that shares this one's facade.
        /// </summary>
        public override NPServerConnection Clone(NPServer npServer)
        {
            return new FusChoiceDialogHookServerConn(CommunicationChannelsFacade, npServer);
        }

        public override void OnConnectedIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // The facade learns of the connection before its first read is queued.
            CommunicationChannelsFacade.FusChoiceDialogHookRegister(this);
            ReadMessage(new Message());
            functionTrace.Exit();
        }

        public override void OnReadMessage(Message message)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            CommunicationChannelsFacade.FusChoiceDialogHookReceiveMessage(this, message);
            // Queuing a new read here keeps the loop going; a separate Message object is used for
            // each read.
            ReadMessage(new Message());
            functionTrace.Exit();
        }

        /// <summary>
        /// Completed writes need no follow-up for this channel.
        /// </summary>
        public override void OnWriteMessage(Message message)
        {
        }

        public override void OnDisconnectingIO(IOContext ioContext)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Unregistering mirrors the registration done on connect.
            CommunicationChannelsFacade.FusChoiceDialogHookUnregister(this);
            functionTrace.Exit();
        }
    }
}
