/*
 * Base class for the per-channel connection types, keeping the facade that each connection reports
 * to and a session id that it carries.
 */
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    abstract class CommunicationChannelServerConn : NPServerConnection
    {
        /// <summary>
        /// Used for the template connection handed to NPServer, which has no server yet.
        /// </summary>
        public CommunicationChannelServerConn(CommunicationChannelsFacade communicationChannelsFacade) 
        {
            _communicationChannelsFacade = communicationChannelsFacade;
        }

        /// <summary>
        /// Used by the Clone overrides to make a connection tied to a server.
        /// </summary>
        public CommunicationChannelServerConn(
            CommunicationChannelsFacade communicationChannelsFacade, 
            NPServer npServer) : base (npServer)
        {
            _communicationChannelsFacade = communicationChannelsFacade;
        }

        public CommunicationChannelsFacade CommunicationChannelsFacade { get { return _communicationChannelsFacade; } }

        public int SessionId { 
            get { 
                return _sessionId; 
            }

            set { 
                _sessionId = value; 
            }
        }

        private CommunicationChannelsFacade _communicationChannelsFacade;
        /// <summary>
        /// Starts as InvalidSessionId, which is -1, until the setter is called.
        /// </summary>
        private int      _sessionId = CommunicationChannelsConstants.InvalidSessionId;
    }
}
