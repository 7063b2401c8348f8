/*
 * Dispatches messages from the session agent connection by their numeric MessageType. A
 * SessionChangeNotificationReq is a request: it is acknowledged with a response that echoes its
 * LinkedId, and only a logoff reason is passed on to SessionManager. Every other handled type
 * except the AAD nonce response is a reply to a request sent earlier through SendReceiveManager.
 * For these, the LinkedId selects the SendReceiveContext, the message is stored in it, and its
 * Synchronizer is set so the waiting side can read it. The AAD nonce response is forwarded
 * straight to SessionManager with no LinkedId lookup. Unknown types, and objects whose class does
 * not match their type code, are logged as errors.
 */
namespace Obrotro.Portica
{
    using System;
    using System.Reflection;
    using System.ServiceProcess;
    using Obrotro.Portica.Base;
    using Obrotro.Utils.Diagnostics;

    /// <summary>
    /// Class responsible for processing messages from the Session Agent.
    /// </summary>
    internal class SessionAgentFacade : CommunicationChannelFacade<SessionAgentServerConn>
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public SessionAgentFacade()
        {
        }

        /// <summary>
        /// Logs when a SessionAgentServerConn connection is successfully registered.
        /// </summary>
        /// <param name="connection">connection being registered</param>
        /// <param name="sessionId">session id</param>
        public override void ProcessConnectionRegistered(CommunicationChannelServerConn connection, Int32 sessionId)
        {
            // Registration of a session agent connection triggers no action here; only entry and
            // exit are traced.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            functionTrace.Exit();
        }

        /// <summary>
        /// Processes messages from Session Agent connections.
        /// </summary>
        /// <param name="connection">connection received</param>
        /// <param name="message">message received</param>
        public override void ProcessReceiveMessage(CommunicationChannelServerConn connection, Message message)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // The branches compare the integer type code; each one then as-casts to its class and
            // rejects the message when the cast yields null.
            if (message.MessageType == (Int32)MessageId.SessionChangeNotificationReq)
            {
                MsgSessionChangeNotificationReq msgSessionChangeNotificationReq = message as MsgSessionChangeNotificationReq;

                if (msgSessionChangeNotificationReq != null)
                {
                    Int32 sessionChangeEvent = msgSessionChangeNotificationReq.SessionChangeEvent;
                    Int32 sessionId = msgSessionChangeNotificationReq.SessionId;
                    // The LinkedId is read before any processing so the acknowledgement below can
                    // echo it even if processing throws.
                    Int32 linkedId = msgSessionChangeNotificationReq.LinkedId;

                    functionTrace.Log("Received MsgSessionChangeNotificationReq with sessionChangeEvent: {0} sessionId: {1} linkedId: {2}", sessionChangeEvent, sessionId, linkedId);

                    try
                    {
                        // The integer is cast to the System.ServiceProcess SessionChangeReason
                        // enum. For example, 6 maps to SessionLogoff and 7 to SessionLock. A value
                        // outside the enum does not throw; it simply fails the comparison below
                        // and is logged as a number.
                        SessionChangeReason sessionChangeReason = (SessionChangeReason)sessionChangeEvent;

                        // Only logoff is forwarded to SessionManager; every other reason is logged
                        // and dropped, but it is still acknowledged below.
                        if (sessionChangeReason == SessionChangeReason.SessionLogoff)
                        {
                            functionTrace.Log("Received MsgSessionChangeNotificationReq with sessionChangeReason: SessionLogoff => process");
                            Singleton<Obrotro.Portica.SessionManager>.Instance.OnSessionAgentSessionChange(sessionChangeReason, sessionId);
                        }
                        else
                        {
                            functionTrace.Log("Received MsgSessionChangeNotificationReq with sessionChangeReason: {0} => ignore", sessionChangeReason);
                        }
                    }
                    catch (Exception exception)
                    {
                        // Catching here keeps a failure in SessionManager from skipping the
                        // acknowledgement in the next try.
                        functionTrace.Except(exception);
                    }

                    // The acknowledgement goes out for every well-formed request, whether its
                    // reason was processed or ignored.
                    try
                    {
                        MsgSessionChangeNotificationRsp msgSessionChangeNotificationRsp = new MsgSessionChangeNotificationRsp();

                        msgSessionChangeNotificationRsp.LinkedId = linkedId;

                        functionTrace.Log("Sending MsgSessionChangeNotificationRsp with linkedId: {0}", linkedId);

                        // Written back on the same connection the request arrived on.
                        connection.WriteMessage(msgSessionChangeNotificationRsp);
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
            else if (message.MessageType == (Int32)MessageId.LockWorkstationRsp)
            {
                MsgLockWorkstationRsp msgLockWorkstationRsp = message as MsgLockWorkstationRsp;

                if (msgLockWorkstationRsp != null)
                {
                    Int32 linkedId = msgLockWorkstationRsp.LinkedId;

                    functionTrace.Log("Received MsgLockWorkstationRsp with linkedId: {0}", linkedId);

                    try
                    {
                        // Checking first means a LinkedId with no registered context is logged as
                        // an expected case instead of being passed to RetrieveSendReceiveContext
                        // and ending in the catch.
                        if (Singleton<SendReceiveManager>.Instance.ContainsSendReceiveContext(linkedId))
                        {
                            SendReceiveContext sendReceiveContext = Singleton<SendReceiveManager>.Instance.RetrieveSendReceiveContext(linkedId);

                            // The reply is stored before the Synchronizer is set, so a thread
                            // woken by the signal finds MessageToReceive already filled in.
                            sendReceiveContext.MessageToReceive = msgLockWorkstationRsp;

                            // Setting the Synchronizer releases whoever waits on this context for
                            // the reply.
                            sendReceiveContext.Synchronizer.Set();
                        }
                        else
                        {
                            // This is expected if the LockWorkstation was requested asynchronously from PicaSvc and we did not wait for the response.
                            functionTrace.Log("No SendReceiveContext associated with linkedId: {0} => expected if asynchronous LockWorkstation was requested", linkedId);
                        }
                    }
                    catch (Exception exception)
                    {
                        // Exceptions from the lookup or the signal are logged; no reply is sent
                        // back for a response message.
                        functionTrace.Except(exception);
                    }
                }
                else
                {
                    functionTrace.Log(FunctionTraceLevel.Error, "Received message of message type: {0} within invalid runtime object of type: {1}", message.MessageType, message.GetType());
                }
            }
            else if (message.MessageType == (Int32)MessageId.UserTokenHandleRsp)
            {
                MsgUserTokenHandleRsp msgUserTokenHandleRsp = message as MsgUserTokenHandleRsp;

                if (msgUserTokenHandleRsp != null)
                {
                    Int32 linkedId = msgUserTokenHandleRsp.LinkedId;

                    functionTrace.Log("Received MsgUserTokenHandleRsp with linkedId: {0}", linkedId);

                    try
                    {
                        // Unlike the LockWorkstationRsp branch, there is no
                        // ContainsSendReceiveContext check here. A LinkedId without a context goes
                        // straight to RetrieveSendReceiveContext, and any exception that raises is
                        // logged by the catch below.
                        SendReceiveContext sendReceiveContext = Singleton<SendReceiveManager>.Instance.RetrieveSendReceiveContext(linkedId);

                        // Same order as the other reply branches: store the message first, then
                        // set the Synchronizer.
                        sendReceiveContext.MessageToReceive = msgUserTokenHandleRsp;

                        sendReceiveContext.Synchronizer.Set();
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
            else if (message.MessageType == (Int32)MessageId.NotifyPrinterServiceRsp)
            {
                MsgNotifyPrinterServiceRsp msgNotifyPrinterServiceRsp = message as MsgNotifyPrinterServiceRsp;

                if (msgNotifyPrinterServiceRsp != null)
                {
                    Int32 linkedId = msgNotifyPrinterServiceRsp.LinkedId;

                    functionTrace.Log("Received MsgNotifyPrinterServiceRsp with linkedId: {0}", linkedId);

                    try
                    {
                        // Printer-service replies follow the same unchecked lookup, store and
                        // signal sequence as UserTokenHandleRsp.
                        SendReceiveContext sendReceiveContext = Singleton<SendReceiveManager>.Instance.RetrieveSendReceiveContext(linkedId);

                        // The waiting side receives the typed MsgNotifyPrinterServiceRsp object
                        // itself through MessageToReceive.
                        sendReceiveContext.MessageToReceive = msgNotifyPrinterServiceRsp;

                        sendReceiveContext.Synchronizer.Set();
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
            else if (message.MessageType == (Int32)MessageId.DisplayModalDialogRsp)
            {
                MsgDisplayModalDialogRsp msgDisplayModalDialogRsp = message as MsgDisplayModalDialogRsp;

                if (msgDisplayModalDialogRsp != null)
                {
                    Int32 linkedId = msgDisplayModalDialogRsp.LinkedId;

                    functionTrace.Log("Received MsgDisplayModalDialogRsp with linkedId: {0}", linkedId);

                    try
                    {
                        // The modal-dialog reply is matched by LinkedId with no presence check, so
                        // an unmatched id ends in RetrieveSendReceiveContext's handling or in the
                        // catch.
                        SendReceiveContext sendReceiveContext = Singleton<SendReceiveManager>.Instance.RetrieveSendReceiveContext(linkedId);

                        sendReceiveContext.MessageToReceive = msgDisplayModalDialogRsp;

                        // The signal is sent only after MessageToReceive is assigned.
                        sendReceiveContext.Synchronizer.Set();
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
            else if (message.MessageType == (Int32)MessageId.NotifySessionDisconnectRsp)
            {
                MsgNotifySessionDisconnectRsp msgNotifySessionDisconnectRsp = message as MsgNotifySessionDisconnectRsp;

                if (msgNotifySessionDisconnectRsp != null)
                {
                    Int32 linkedId = msgNotifySessionDisconnectRsp.LinkedId;

                    functionTrace.Log("Received MsgNotifySessionDisconnectRsp with linkedId: {0}", linkedId);

                    try
                    {
                        // The session-disconnect notification reply is routed by LinkedId in the
                        // same way as the preceding reply branches.
                        SendReceiveContext sendReceiveContext = Singleton<SendReceiveManager>.Instance.RetrieveSendReceiveContext(linkedId);

                        sendReceiveContext.MessageToReceive = msgNotifySessionDisconnectRsp;

                        sendReceiveContext.Synchronizer.Set();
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
            else if (message.MessageType == (Int32)MessageId.InitiateSystemShutdownRsp)
            {
                MsgInitiateSystemShutdownRsp msgInitiateSystemShutdownRsp = message as MsgInitiateSystemShutdownRsp;

                if (msgInitiateSystemShutdownRsp != null)
                {
                    Int32 linkedId = msgInitiateSystemShutdownRsp.LinkedId;

                    functionTrace.Log("Received MsgInitiateSystemShutdownRsp with linkedId: {0}", linkedId);

                    try
                    {
                        // The shutdown reply uses the unchecked lookup as well; any failure is
                        // only logged.
                        SendReceiveContext sendReceiveContext = Singleton<SendReceiveManager>.Instance.RetrieveSendReceiveContext(linkedId);

                        sendReceiveContext.MessageToReceive = msgInitiateSystemShutdownRsp;

                        sendReceiveContext.Synchronizer.Set();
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
            else if (message.MessageType == (Int32)MessageId.WtsDisconnectSessionRsp)
            {
                MsgWtsDisconnectSessionRsp msgWtsDisconnectSessionRsp = message as MsgWtsDisconnectSessionRsp;

                if (msgWtsDisconnectSessionRsp != null)
                {
                    Int32 linkedId = msgWtsDisconnectSessionRsp.LinkedId;

                    functionTrace.Log("Received MsgWtsDisconnectSessionRsp with linkedId: {0}", linkedId);

                    try
                    {
                        // As for LockWorkstationRsp, a missing context is tolerated and logged
                        // rather than treated as an error.
                        if (Singleton<SendReceiveManager>.Instance.ContainsSendReceiveContext(linkedId))
                        {
                            SendReceiveContext sendReceiveContext = Singleton<SendReceiveManager>.Instance.RetrieveSendReceiveContext(linkedId);

                            // The reply object is handed over through the context before the
                            // Synchronizer is set.
                            sendReceiveContext.MessageToReceive = msgWtsDisconnectSessionRsp;

                            sendReceiveContext.Synchronizer.Set();
                        }
                        else
                        {
                            // This is expected if the WtsDisconnectSession was requested asynchronously from PicaSvc and we did not wait for the response.
                            functionTrace.Log("No SendReceiveContext associated with linkedId: {0} => expected if asynchronous WtsDisconnectSession was requested", linkedId);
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
            else if (message.MessageType == (Int32)MessageId.GetLastInputInfoRsp)
            {
                MsgGetLastInputInfoRsp msgGetLastInputInfoRsp = message as MsgGetLastInputInfoRsp;

                if (msgGetLastInputInfoRsp != null)
                {
                    Int32 linkedId = msgGetLastInputInfoRsp.LinkedId;

                    functionTrace.Log("Received MsgGetLastInputInfoRsp with linkedId: {0}", linkedId);

                    try
                    {
                        // The last-input reply is matched to its waiting context by LinkedId
                        // without a presence check.
                        SendReceiveContext sendReceiveContext = Singleton<SendReceiveManager>.Instance.RetrieveSendReceiveContext(linkedId);

                        sendReceiveContext.MessageToReceive = msgGetLastInputInfoRsp;

                        // Wakes the requester, which reads the stored MsgGetLastInputInfoRsp from
                        // MessageToReceive.
                        sendReceiveContext.Synchronizer.Set();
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
            else if (message.MessageType == (Int32)MessageId.SSOnAADNonceAsyncRsp)
            {
                // This reply is not routed through SendReceiveManager; it carries a correlation id
                // and a session id instead of a LinkedId.
                MsgSSOnAADNonceAsyncRsp msgSSOnAADNonceAsyncRsp = message as MsgSSOnAADNonceAsyncRsp;

                if (msgSSOnAADNonceAsyncRsp != null)
                {
                    // The field reads and the log call sit inside the try, so a null Nonce that
                    // throws at nonce.Length is caught and logged, and SessionManager is then not
                    // called.
                    try
                    {
                        Byte[] nonce = msgSSOnAADNonceAsyncRsp.Nonce;
                        Guid clientFlowCorrelationId = msgSSOnAADNonceAsyncRsp.CorrelationId;
                        Int32 sessionId = msgSSOnAADNonceAsyncRsp.SessionId;
                        // The result code is passed on unchanged; any interpretation of it happens
                        // in SessionManager.
                        Int32 getAadNonceResult = msgSSOnAADNonceAsyncRsp.Result;

                        functionTrace.Log("Received MsgSSOnAADNonceAsyncRsp with nonce size: {0} correlationId: {1} sessionId: {2} result: {3}",
                                          nonce.Length, clientFlowCorrelationId, sessionId, getAadNonceResult);

                        // No response is written back to the session agent for this message.
                        Singleton<SessionManager>.Instance.ProcessAADNonceAsyncReponse(nonce, clientFlowCorrelationId, sessionId, getAadNonceResult);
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
                // Unrecognised type codes are logged at error level, and nothing is sent in reply.
                functionTrace.Log(FunctionTraceLevel.Error, "Received unexpected message of message type: {0}", message.MessageType);
            }


            // Exceptions from the handler calls are caught inside their branches, so they do not
            // skip this Exit call.
            functionTrace.Exit();
        }
    }
}
