namespace Obrotro.Portica
{
    using System;
    using System.Reflection;
    using Obrotro.Portica.Base;
    using Obrotro.Utils.Diagnostics;

    /// <summary>
    /// Class responsible for processing messages from the User Agent.
    /// </summary>
    internal class UserAgentFacade : CommunicationChannelFacade<UserAgentServerConn>
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public UserAgentFacade()
        {
        }

        /// <summary>
        /// Logs when a UserAgentServer connection is successfully registered.
        /// </summary>
        /// <param name="connection">connection being registered</param>
        /// <param name="sessionId">session id</param>
        public override void ProcessConnectionRegistered(CommunicationChannelServerConn connection, Int32 sessionId)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Unlike the other facades, registering this connection notifies SessionManager, and
            // no exception handling surrounds the call here.
            Singleton<Obrotro.Portica.SessionManager>.Instance.ProcessUserAgentRegistered(sessionId);

            functionTrace.Exit();
        }

        /// <summary>
        /// Processes messages from User Agent connection.
        /// </summary>
        /// <param name="connection">connection received</param>
        /// <param name="message">message received</param>
        public override void ProcessReceiveMessage(CommunicationChannelServerConn connection, Message message)
        {
            // No User Agent message is handled; every message received on this connection is
            // ignored without logging its type.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            functionTrace.Exit();
        }
    }
}
