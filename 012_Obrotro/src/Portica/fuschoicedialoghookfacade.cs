/*
 * Answers choice-dialog notifications that arrive over this hook's server connection.
 * ProcessReceiveMessage accepts only FusChoiceDialogNotificationReq. It hands the notification
 * type and session id to the shared SessionManager singleton, then writes back a
 * MsgFusChoiceDialogNotificationRsp that carries the request's LinkedId.
 * ProcessConnectionRegistered does nothing beyond tracing entry and exit. Any other message type,
 * or a matching type code held in an object of another class, is only logged as an error.
 */
namespace Obrotro.Portica
{
    using System;
    using System.Reflection;
    using Obrotro.Portica.Base;
    using Obrotro.Utils.Diagnostics;

    /// <summary>
    /// Class responsible for processing messages from the FUS Choice Dialog Hook.
    /// </summary>
    internal class FusChoiceDialogHookFacade : CommunicationChannelFacade<FusChoiceDialogHookServerConn>
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public FusChoiceDialogHookFacade()
        {
        }

        /// <summary>
        /// Logs when a FusChoiceDialogHookServer connection is successfully registered.
        /// </summary>
        /// <param name="connection">connection being registered</param>
        /// <param name="sessionId">session id</param>
        public override void ProcessConnectionRegistered(CommunicationChannelServerConn connection, Int32 sessionId)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            functionTrace.Exit();
        }

        /// <summary>
        /// Processes messages from FUS Choice Dialog Hook connection.
        /// </summary>
        /// <param name="connection">connection received</param>
        /// <param name="message">message received</param>
        public override void ProcessReceiveMessage(CommunicationChannelServerConn connection, Message message)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // The numeric type code is checked first, and the as-cast below then confirms that the
            // runtime object really is the matching class, because a type code alone does not
            // guarantee that.
            if (message.MessageType == (Int32)MessageId.FusChoiceDialogNotificationReq)
            {
                MsgFusChoiceDialogNotificationReq msgFusChoiceDialogNotificationReq = message as MsgFusChoiceDialogNotificationReq;

                if (msgFusChoiceDialogNotificationReq != null)
                {
                    FusChoiceDialogNotificationType notificationType = msgFusChoiceDialogNotificationReq.NotificationType;
                    Int32 sessionId = msgFusChoiceDialogNotificationReq.SessionId;
                    // LinkedId ties the reply to this request, so it is kept here for the response
                    // written below.
                    Int32 linkedId = msgFusChoiceDialogNotificationReq.LinkedId;

                    functionTrace.Log("Received MsgFusChoiceDialogNotificationReq with notificationType: {0} sessionId: {1} linkedId: {2}", notificationType, sessionId, linkedId);

                    // The SessionManager call has its own try, so an exception there is logged and
                    // does not stop the reply from being sent.
                    try
                    {
                        Singleton<Obrotro.Portica.SessionManager>.Instance.OnFusChoiceDialogHookNotification(notificationType, sessionId);
                    }
                    catch (Exception exception)
                    {
                        functionTrace.Except(exception);
                    }

                    // The reply is built and written whether or not the notification handling
                    // above succeeded, so the sender gets a response that echoes its LinkedId in
                    // both cases.
                    try
                    {
                        MsgFusChoiceDialogNotificationRsp msgFusChoiceDialogNotificationRsp = new MsgFusChoiceDialogNotificationRsp();

                        msgFusChoiceDialogNotificationRsp.LinkedId = linkedId;

                        functionTrace.Log("Sending MsgFusChoiceDialogNotificationRsp with linkedId: {0}", linkedId);

                        connection.WriteMessage(msgFusChoiceDialogNotificationRsp);
                    }
                    catch (Exception exception)
                    {
                        functionTrace.Except(exception);
                    }
                }
                else
                {
                    // Reached when the type code says FusChoiceDialogNotificationReq but the
                    // object is some other class, so the as-cast gave null.
                    functionTrace.Log(FunctionTraceLevel.Error, "Received message of message type: {0} within invalid runtime object of type: {1}", message.MessageType, message.GetType());
                }
            }
            else
            {
                // Nothing is replied for unexpected types; they are only logged.
                functionTrace.Log(FunctionTraceLevel.Error, "Received unexpected message of message type: {0}", message.MessageType);
            }

            functionTrace.Exit();
        }
    }
}
