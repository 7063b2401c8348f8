/*
 * Accepts connections of type EuemRelayServerConn but acts on nothing. Registration and every
 * received message are only traced, so incoming messages are dropped without a reply or a warning.
 */
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    internal class EuemRelayFacade : CommunicationChannelFacade<EuemRelayServerConn>
    {
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public EuemRelayFacade()
        {
        }

        #endregion

        #region Methods

        public override void ProcessConnectionRegistered(CommunicationChannelServerConn connection, int sessionId)
        {
            FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod()).Exit();
        }

        public override void ProcessReceiveMessage(CommunicationChannelServerConn connection, Message message)
        {
            // No type check or logging happens here, unlike the other facades.
            FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod()).Exit();
        }

        #endregion
    }
}
