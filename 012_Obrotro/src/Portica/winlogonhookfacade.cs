/*
 * Handles messages from the Winlogon hook connection. A WinlogonNotificationReq is forwarded to
 * SessionManager together with its session id and user SID, and is then acknowledged with a
 * MsgWinlogonNotificationRsp that echoes its LinkedId. An RpcaTakeoverControlRsp passes its
 * response code to SessionManager, and an EuemData message records a credential authentication
 * duration through the Euem singleton; neither gets a reply. Type codes without a branch, and
 * objects whose class does not match their code, are logged as errors.
 */
namespace Obrotro.Portica
{
    using System;
    using System.Reflection;
    using Obrotro.Portica.Base;
    using Obrotro.Utils.Diagnostics;

    /// <summary>
    /// Class responsible for processing messages from the Winlogon Hook.
    /// </summary>
    internal class WinlogonHookFacade : CommunicationChannelFacade<WinlogonHookServerConn>
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public WinlogonHookFacade()
        {
        }

        /// <summary>
        /// Logs when a WinlogonHookServer connection is successfully registered.
        /// </summary>
        /// <param name="connection">connection being registered</param>
        /// <param name="sessionId">session id</param>
        public override void ProcessConnectionRegistered(CommunicationChannelServerConn connection, Int32 sessionId)
        {
            // Registering a Winlogon hook connection causes no action beyond tracing.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            functionTrace.Exit();
        }

        /// <summary>
        /// Processes messages from Winlogon Hook connection.
        /// </summary>
        /// <param name="connection">connection received</param>
        /// <param name="message">message received</param>
        public override void ProcessReceiveMessage(CommunicationChannelServerConn connection, Message message)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Each branch first matches the integer type code and then as-casts to the expected
            // class.
            if (message.MessageType == (Int32)MessageId.WinlogonNotificationReq)
            {
                MsgWinlogonNotificationReq msgWinlogonNotificationReq = message as MsgWinlogonNotificationReq;

                if (msgWinlogonNotificationReq != null)
                {
                    WinlogonNotificationType notificationType = msgWinlogonNotificationReq.NotificationType;
                    Int32 sessionId = msgWinlogonNotificationReq.SessionId;
                    String userSid = msgWinlogonNotificationReq.UserSid;
                    // The LinkedId is saved so the acknowledgement can echo it even if
                    // SessionManager throws.
                    Int32 linkedId = msgWinlogonNotificationReq.LinkedId;

                    // The user SID string is written into the trace along with the other fields.
                    functionTrace.Log("Received MsgWinlogonNotificationReq with notificationType: {0} sessionId: {1} userSid: {2} linkedId: {3}", notificationType, sessionId, userSid, linkedId);

                    // This try is separate from the reply's try, so a failing SessionManager call
                    // does not prevent the acknowledgement.
                    try
                    {
                        Singleton<Obrotro.Portica.SessionManager>.Instance.OnWinlogonHookNotification(notificationType, sessionId, userSid);
                    }
                    catch (Exception exception)
                    {
                        functionTrace.Except(exception);
                    }

                    // The acknowledgement is sent whether or not the notification was handled
                    // without error.
                    try
                    {
                        MsgWinlogonNotificationRsp msgWinlogonNotificationRsp = new MsgWinlogonNotificationRsp();

                        msgWinlogonNotificationRsp.LinkedId = linkedId;

                        functionTrace.Log("Sending MsgWinlogonNotificationRsp with linkedId: {0}", linkedId);

                        connection.WriteMessage(msgWinlogonNotificationRsp);
                    }
                    catch (Exception exception)
                    {
                        functionTrace.Except(exception);
                    }
                }
                else
                {
                    functionTrace.Log(FunctionTraceLevel.Error, "Received message of message type: {0} within invalid runtime object of type: {1}", message.MessageType, message.GetType());
                }
            }
            else if (message.MessageType == (Int32)MessageId.RpcaTakeoverControlRsp)
            {
                // The takeover-control response carries a session id rather than a LinkedId and is
                // not acknowledged.
                MsgRpcaTakeoverControlRsp msgRpcaTakeoverControlRsp = message as MsgRpcaTakeoverControlRsp;

                if (msgRpcaTakeoverControlRsp != null)
                {
                    RpcaResponseType responseCode = msgRpcaTakeoverControlRsp.ResponseCode;
                    Int32 sessionId = msgRpcaTakeoverControlRsp.SessionId;

                    functionTrace.Log("Received MsgRpcaTakeoverControlRsp with response code: {0} for session: {1}", responseCode, sessionId);

                    try
                    {
                        // The response code is passed on unchanged; any exception is logged.
                        Singleton<Obrotro.Portica.SessionManager>.Instance.OnRpcaTakeoverControl(responseCode, sessionId);
                    }
                    catch (Exception exception)
                    {
                        functionTrace.Except(exception);
                    }
                }
                else
                {
                    functionTrace.Log(FunctionTraceLevel.Error, "Received message of message type: {0} within invalid runtime object of type: {1}", message.MessageType, message.GetType());
                }
            }
            else if (message.MessageType == (Int32)MessageId.EuemData)
            {
                // EuemData carries an integer info type and an integer value for a session.
                MsgEuemData msgEuemData = message as MsgEuemData;

                if (msgEuemData != null)
                {
                    Int32 sessionId = msgEuemData.SessionId;
                    Int32 infoType = msgEuemData.InfoType;
                    Int32 info = msgEuemData.Info;

                    functionTrace.Log("Received MsgEuemData with session: {0}, infoType: {1}, info: {2}", sessionId, infoType, info);

                    try
                    {
                        // Only the credential authentication duration type is recognised; any
                        // other info type is logged as an error and discarded.
                        if (infoType == (Int32)EuemInfoType.CredentialAuthenticationDuration)
                        {
                            // The duration is passed as a string made by Int32.ToString, so an
                            // info value of 1500 is recorded as "1500".
                            Singleton<Euem>.Instance.RecordCredentialAuthenticationDuration(sessionId, info.ToString());
                        }
                        else
                        {
                            functionTrace.Log(FunctionTraceLevel.Error, "Received infoType{0} is unknown", infoType);
                        }
                    }
                    catch (Exception exception)
                    {
                        functionTrace.Except(exception);
                    }
                }
                else
                {
                    functionTrace.Log(FunctionTraceLevel.Error, "Received message of message type: {0} within invalid runtime object of type: {1}", message.MessageType, message.GetType());
                }
            }
            else
            {
                // Unmatched type codes get no reply; they are only logged.
                functionTrace.Log(FunctionTraceLevel.Error, "Received unexpected message of message type: {0}", message.MessageType);
            }

            functionTrace.Exit();
        }
    }
}
