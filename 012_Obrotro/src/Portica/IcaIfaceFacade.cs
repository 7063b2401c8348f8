/*
 * Routes three message types from an IcaIfaceServerConn to static SeamlessAppManager handlers. The
 * two request types also pass the connection, so their handler can reply. The app-event
 * notification passes only the message. Unknown types are logged as warnings, and connection
 * registration is only traced.
 */
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    internal class IcaIfaceFacade : CommunicationChannelFacade<IcaIfaceServerConn>
    {
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public IcaIfaceFacade()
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
            FunctionTrace ft = FunctionTrace.Enter(System.Reflection.MethodInfo.GetCurrentMethod());

            switch (message.MessageType)
            {
                case 12288:
                    {
                        MsgAppLaunchInfoReq msgCredentials = message as MsgAppLaunchInfoReq;
                        if (msgCredentials != null)
                        {
                            // The connection is passed along so the handler can write its response
                            // to the requesting client.
                            SeamlessAppManager.ProcessMessageAppLaunchInfoReq(connection, msgCredentials);
                        }
                        else
                        {
                            ft.Log(FunctionTraceLevel.Warning, "Received message of message type: {0} within invalid runtime object of type: {1}", message.MessageType, message.GetType());
                        }
                        break;
                    }

                case 12290:
                    {
                        MsgNotifyAppEvent msgNotifyAppEvent = message as MsgNotifyAppEvent;
                        // If this cast fails, the message is dropped with no warning, unlike the
                        // two request cases.
                        if (msgNotifyAppEvent != null)
                        {
                            // Only the message is passed, so this handler cannot reply on the
                            // connection.
                            SeamlessAppManager.ProcessMessageNotifyAppEvent(msgNotifyAppEvent);
                        }
                        break;
                    }

                case 12291:
                    {
                        MsgEnumRSAppsReq msgApps = message as MsgEnumRSAppsReq;
                        if (msgApps != null)
                        {
                            SeamlessAppManager.ProcessMessageEnumRSAppsReq(connection, msgApps);
                        }
                        else
                        {
                            ft.Log(FunctionTraceLevel.Warning, "Received message of message type: {0} within invalid runtime object of type: {1}", message.MessageType, message.GetType());
                        }
                        break;
                    }
                default:
                    // Unknown types get no reply; only this warning is written.
                    ft.Log(FunctionTraceLevel.Warning, "Received unexpected message of message type: {0}", message.MessageType);
                    break;
            }

            ft.Exit();
        }

        #endregion
    }
}
