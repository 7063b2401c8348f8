/*
 * Sends requests from the per-session state machine to the helper agents of its session, and
 * grants or withdraws a user's access to three named-pipe servers. Most request methods follow one
 * path: check that the agent for SessionId is registered, build a message, and send it through
 * CommunicationChannelsFacade. Synchronous calls also register a context with SendReceiveManager
 * before sending, wait on it, leave it, and then check the reply's type. Exceptions on these send
 * paths are logged through the function trace instead of reaching the caller, so results come back
 * only as return values, out parameters or the _userTokenHandle field. The pipe methods come in
 * Add/Remove pairs that build the same access rule for a user SID.
 */
using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Obrotro.Portica.Base;
using Obrotro.Portica.Configuration;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    //
    // Windows Portica finite state machine base class
    //
    abstract partial class WinBaseFsm : FsmActiveFsm
    {
        /// <summary>
        /// Turns each account into a SAM account name with ConvertUpnToSamAccountName and compares
        /// the two names; both username arguments must be non-null, because Contains is called on
        /// them directly.
        /// </summary>
        public static UserIdentityResult IsSameUser(string username1, string domain1, string username2, string domain2)
        {
            var trace = FunctionTrace.Enter();

            // Stays INDETERMINATE unless both names convert to non-empty strings, so a failed
            // conversion is never reported as a match or a mismatch.
            var result = UserIdentityResult.INDETERMINATE;

            trace.Log("username1 = {0}, domain1 = {1}", username1, domain1);
            trace.Log("username2 = {0}, domain2 = {1}", username2, domain2);
            
            // A name that already has "@" or "\" is passed through unchanged; otherwise the domain
            // is appended, e.g. "alice" with "CORP" becomes "alice@CORP" before conversion.
            var samName1 = (username1.Contains("@") || username1.Contains(@"\")) ? ConvertUpnToSamAccountName(username1) : ConvertUpnToSamAccountName(username1 + "@" + domain1);
            var samName2 = (username2.Contains("@") || username2.Contains(@"\")) ? ConvertUpnToSamAccountName(username2) : ConvertUpnToSamAccountName(username2 + "@" + domain2);

            if (! string.IsNullOrEmpty(samName1) && ! string.IsNullOrEmpty(samName2))
            {
                trace.Log("samName1 = {0}", samName1);
                trace.Log("samName2 = {0}", samName2);

                // Both names are upper-cased before comparing, so names that differ only in letter
                // case, such as "Alice" and "ALICE", give SAME_USER.
                if (samName1.ToUpper() != samName2.ToUpper())
                {
                    result = UserIdentityResult.DIFFERENT_USER;
                }
                else
                {
                    result = UserIdentityResult.SAME_USER;
                }
            }

            trace.Exit("Result = {0}", result);

            return result;
        }        

        /// <summary>
        /// Asks the session agent to lock the workstation. With synchronous set, the call blocks
        /// until the reply context completes, but the reply is only logged and the caller learns
        /// nothing about the outcome.
        /// </summary>
        public void RequestLockWorkstation(bool synchronous)
        {
            var trace = FunctionTrace.Enter(FunctionTraceLevel.Thirty, "Synchronous: {0}", synchronous);

            if (Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(SessionId))
            {
                // The synchronous flag is passed into the request as well, so the agent is told
                // whether a reply is expected.
                var msg = new MsgLockWorkstationReq(synchronous);

                // Send

                var linkedId = 0;
                try
                {
                    if (synchronous)
                    {
                        // The context is entered before the message is sent, so it exists, with
                        // its LinkedId, by the time any reply can come back.
                        var sendReceiveContext = Singleton<SendReceiveManager>.Instance.EnterSendReceiveContext(msg);
                        linkedId = sendReceiveContext.LinkedId;

                        trace.Log(FunctionTraceLevel.Twenty, "Sending MsgLockWorkstationReq with linkedId: {0}", linkedId);

                        Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(SessionId, msg);

                        trace.Log(FunctionTraceLevel.Twenty, "Before waiting to receive MsgLockWorkstationRsp with linkedId: {0}", linkedId);

                        // Blocks the calling thread until WaitForSendReceiveContext returns;
                        // MessageToReceive is read only after this wait and after leaving the
                        // context.
                        Singleton<SendReceiveManager>.Instance.WaitForSendReceiveContext(sendReceiveContext);

                        trace.Log(FunctionTraceLevel.Twenty, "After waiting to receive MsgLockWorkstationRsp with linkedId: {0}", linkedId);

                        // Leaving the context unregisters it, so every EnterSendReceiveContext on
                        // this path is paired with exactly one LeaveSendReceiveContext when no
                        // exception occurs.
                        Singleton<SendReceiveManager>.Instance.LeaveSendReceiveContext(sendReceiveContext);

                        var receivedMsg = sendReceiveContext.MessageToReceive;
                        // Two checks guard the reply: the message-type code must match, and the
                        // runtime object must also be of the matching class; a mismatch in either
                        // case is only logged.
                        if (receivedMsg.MessageType == Message.MessageTypeLockWorkstationRsp)
                        {
                            // Check type and cast
                            var castedMsg = receivedMsg as MsgLockWorkstationRsp;
                            if (castedMsg != null)
                            {
                                trace.Log(FunctionTraceLevel.Twenty, "Succeeded to receive MsgLockWorkstationRsp with linkedId: {0}", linkedId);
                            }
                            else
                            {
                                trace.Log(FunctionTraceLevel.Ten, "Received message of message type: {0} within invalid runtime object of type: {1}", receivedMsg.MessageType, receivedMsg.GetType());
                            }
                        }
                        else
                        {
                            trace.Log(FunctionTraceLevel.Ten, "Received unexpected message of message type: {0}", receivedMsg.MessageType);
                        }
                    }
                    else
                    {
                        // The asynchronous path sends without creating a context and returns at
                        // once, with no reply read.
                        Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(SessionId, msg);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while entering the context, sending, waiting or leaving ends
                    // here and is only logged; the method still returns normally.
                    trace.Except(ex);
                }
            }
            else
            {
                // With no registered session agent nothing is sent and the request is dropped.
                trace.Log(FunctionTraceLevel.Ten, "(!) Critical error: SessionAgent not registered for sessionId: {0}", SessionId);
            }

            trace.Exit();
        }

        /// <summary>
        /// Asks the session agent of this machine's SessionId to disconnect the session named by
        /// sessionIdToWtsDisconnect; the two ids can differ. The request is made only when console
        /// disconnect on CAD is turned on in PorticaService.
        /// </summary>
        public void RequestWtsDisconnectSession(int sessionIdToWtsDisconnect, bool synchronous)
        {
            var trace = FunctionTrace.Enter(FunctionTraceLevel.Thirty, "SessionIdToWtsDisconnect: {0} Synchronous: {1}", sessionIdToWtsDisconnect, synchronous);

            // When the setting is off the method returns here before anything is sent.
            if ( !PorticaService.IsConsoleDisconnectOnCAD )
            {
                trace.Log(FunctionTraceLevel.Twenty, "Console disconnect on CAD is disabled");
                return;
            }

            if (Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(SessionId))
            {
                // The target session id and the synchronous flag both travel inside the request.
                var msg = new MsgWtsDisconnectSessionReq(sessionIdToWtsDisconnect, synchronous);

                // Send

                var linkedId = 0;
                try
                {
                    if (synchronous)
                    {
                        // Same pattern as the lock request: register the context first so the
                        // reply can be matched by its LinkedId.
                        var sendReceiveContext = Singleton<SendReceiveManager>.Instance.EnterSendReceiveContext(msg);
                        linkedId = sendReceiveContext.LinkedId;

                        trace.Log(FunctionTraceLevel.Twenty, "Sending MsgWtsDisconnectSessionReq with linkedId: {0}", linkedId);

                        Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(SessionId, msg);

                        trace.Log(FunctionTraceLevel.Twenty, "Before waiting to receive MsgWtsDisconnectSessionRsp with linkedId: {0}", linkedId);

                        // Blocks until the context completes; the reply is only checked and
                        // logged, never returned.
                        Singleton<SendReceiveManager>.Instance.WaitForSendReceiveContext(sendReceiveContext);

                        trace.Log(FunctionTraceLevel.Twenty, "After waiting to receive MsgWtsDisconnectSessionRsp with linkedId: {0}", linkedId);

                        Singleton<SendReceiveManager>.Instance.LeaveSendReceiveContext(sendReceiveContext);

                        var receivedMsg = sendReceiveContext.MessageToReceive;
                        // A reply with a different message type, or the right type inside the
                        // wrong runtime class, is logged at level Ten and otherwise ignored.
                        if (receivedMsg.MessageType == Message.MessageTypeWtsDisconnectSessionRsp)
                        {
                            // Check type and cast
                            var castedMsg = receivedMsg as MsgWtsDisconnectSessionRsp;
                            if (castedMsg != null)
                            {
                                trace.Log(FunctionTraceLevel.Twenty, "Succeeded to receive MsgWtsDisconnectSessionRsp with linkedId: {0}", linkedId);
                            }
                            else
                            {
                                trace.Log(FunctionTraceLevel.Ten, "Received message of message type: {0} within invalid runtime object of type: {1}", receivedMsg.MessageType, receivedMsg.GetType());
                            }
                        }
                        else
                        {
                            trace.Log(FunctionTraceLevel.Ten, "Received unexpected message of message type: {0}", receivedMsg.MessageType);
                        }
                    }
                    else
                    {
                        // Fire-and-forget path: no context and no wait.
                        Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(SessionId, msg);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from any step above are logged and not rethrown.
                    trace.Except(ex);
                }
            }
            else
            {
                trace.Log(FunctionTraceLevel.Ten, "(!) Critical error: SessionAgent not registered for sessionId: {0}", SessionId);
            }

            trace.Exit();
        }

        /// <summary>
        /// Always synchronous: asks the session agent for the last input time and returns true only
        /// when a reply of the expected type and class arrives.
        /// </summary>
        public bool GetLastInputInfo(out uint lastInputTime)
        {
            var trace = FunctionTrace.Enter();

            var result = false;
            // Set before any check so the out parameter holds 0 on every failure path, including
            // the unregistered-agent and exception paths.
            lastInputTime = 0;

            if (Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(SessionId))
            {
                // Unlike the other requests here, this one carries SessionId itself.
                var msg = new MsgGetLastInputInfoReq(SessionId);

                // Send

                var linkedId = 0;
                try
                {
                    // The context is registered before sending so the reply can be matched by
                    // LinkedId.
                    var sendReceiveContext = Singleton<SendReceiveManager>.Instance.EnterSendReceiveContext(msg);
                    linkedId = sendReceiveContext.LinkedId;

                    trace.Log(FunctionTraceLevel.Twenty, "Sending MsgGetLastInputInfoReq with linkedId: {0}", linkedId);

                    Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(SessionId, msg);

                    trace.Log(FunctionTraceLevel.Twenty, "Before waiting to receive MsgGetLastInputInfoRsp with linkedId: {0}", linkedId);

                    // The caller's thread stays blocked here until the wait returns.
                    Singleton<SendReceiveManager>.Instance.WaitForSendReceiveContext(sendReceiveContext);

                    trace.Log(FunctionTraceLevel.Twenty, "After waiting to receive MsgGetLastInputInfoRsp with linkedId: {0}", linkedId);

                    Singleton<SendReceiveManager>.Instance.LeaveSendReceiveContext(sendReceiveContext);

                    var receivedMsg = sendReceiveContext.MessageToReceive;
                    if (receivedMsg.MessageType == Message.MessageTypeGetLastInputInfoRsp)
                    {
                        // Check type and cast
                        var castedMsg = receivedMsg as MsgGetLastInputInfoRsp;
                        if (castedMsg != null)
                        {
                            trace.Log(FunctionTraceLevel.Twenty, "Succeeded to receive MsgGetLastInputInfoRsp with linkedId: {0}", linkedId);

                            // The reply value is converted to uint for the out parameter; result
                            // becomes true only after this assignment.
                            lastInputTime = (uint)castedMsg.LastInputTime;

                            result = true;
                        }
                        else
                        {
                            trace.Log(FunctionTraceLevel.Ten, "Received message of message type: {0} within invalid runtime object of type: {1}", receivedMsg.MessageType, receivedMsg.GetType());
                        }
                    }
                    else
                    {
                        // An unexpected reply type leaves result false and lastInputTime at 0.
                        trace.Log(FunctionTraceLevel.Ten, "Received unexpected message of message type: {0}", receivedMsg.MessageType);
                    }
                }
                catch (Exception ex)
                {
                    // An exception leaves result false and lastInputTime at 0, since they are
                    // assigned only after a successful reply.
                    trace.Except(ex);
                }
            }
            else
            {
                trace.Log(FunctionTraceLevel.Ten, "(!) Critical error: SessionAgent not registered for sessionId: {0}", SessionId);
            }

            trace.Exit("Result: {0}", result);

            return result;
        }
        
        /// <summary>
        /// Requests a user token handle aimed at this process's own id and stores it in
        /// _userTokenHandle.
        /// </summary>
        public void InitializeUserTokenHandle()
        {
            var trace = FunctionTrace.Enter();

            // The current process id is the target, so the agent is asked for a handle meant for
            // the process running this code.
            var pid = System.Diagnostics.Process.GetCurrentProcess().Id;

            var handle = RequestUserTokenHandle(pid);

            // RequestUserTokenHandle returns 0 on every failure path, so 0 means no handle; in
            // that case _userTokenHandle keeps whatever value it had before.
            if (handle != 0)
            {
                _userTokenHandle = new IntPtr(handle);
            }
            else
            {
                trace.Log(FunctionTraceLevel.Ten, "Failed to retrieve and initialize logged on user token handle");
            }

            trace.Exit();
        }
        
        /// <summary>
        /// Synchronous request to the session agent for a token handle meant for targetProcessId.
        /// It returns the handle from the reply, or 0 when the agent is not registered, the reply
        /// has the wrong type or class, or an exception occurs.
        /// </summary>
        public long RequestUserTokenHandle(int targetProcessId)
        {
            var trace = FunctionTrace.Enter(FunctionTraceLevel.Thirty, "TargetProcessId: {0}", targetProcessId);

            long result = 0;

            if (Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(SessionId))
            {
                var msg = new MsgUserTokenHandleReq(targetProcessId);

                // Send

                var linkedId = 0;
                try
                {
                    // The context is entered before the send so the reply can be matched to this
                    // request.
                    var sendReceiveContext = Singleton<SendReceiveManager>.Instance.EnterSendReceiveContext(msg);
                    linkedId = sendReceiveContext.LinkedId;

                    trace.Log(FunctionTraceLevel.Twenty, "Sending MsgUserTokenHandleReq with linkedId: {0}", linkedId);

                    Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(SessionId, msg);

                    trace.Log(FunctionTraceLevel.Twenty, "Before waiting to receive MsgUserTokenHandleRsp with linkedId: {0}", linkedId);

                    // Blocks until the context completes.
                    Singleton<SendReceiveManager>.Instance.WaitForSendReceiveContext(sendReceiveContext);

                    trace.Log(FunctionTraceLevel.Twenty, "After waiting to receive MsgUserTokenHandleRsp with linkedId: {0}", linkedId);

                    Singleton<SendReceiveManager>.Instance.LeaveSendReceiveContext(sendReceiveContext);

                    var receivedMsg = sendReceiveContext.MessageToReceive;
                    if (receivedMsg.MessageType == Message.MessageTypeUserTokenHandleRsp)
                    {
                        // Check type and cast
                        var castedMsg = receivedMsg as MsgUserTokenHandleRsp;
                        if (castedMsg != null)
                        {
                            // The handle value is taken as is from the reply; the method never
                            // checks it further, so a reply carrying 0 looks the same as a failure
                            // to callers.
                            result = castedMsg.Handle;
                            trace.Log(FunctionTraceLevel.Twenty, "Succeeded to receive MsgUserTokenHandleRsp with handle: {0} linkedId: {1}", result, linkedId);
                        }
                        else
                        {
                            trace.Log(FunctionTraceLevel.Ten, "Received message of message type: {0} within invalid runtime object of type: {1}", receivedMsg.MessageType, receivedMsg.GetType());
                        }
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Ten, "Received unexpected message of message type: {0}", receivedMsg.MessageType);
                    }
                }
                catch (Exception ex)
                {
                    // An exception leaves result at 0.
                    trace.Except(ex);
                }
            }
            else
            {
                trace.Log(FunctionTraceLevel.Ten, "(!) Critical error: SessionAgent not registered for sessionId: {0}", SessionId);
            }

            trace.Exit();
            return result;
        }        

        /// <summary>
        /// Tells the session agent to enable or disable digitizer input devices, but only when
        /// RemotePc.IsEnabled is true; otherwise nothing is sent or logged beyond entry and exit.
        /// </summary>
        public void EnableDisableHIDDigitizerInputDevices(bool bEnable)
        {
            var trace = FunctionTrace.Enter(FunctionTraceLevel.Thirty, "EnableHIDInputDevices: {0}", bEnable);

            // PICA only disables / enables input devices if they are
            // in Remote PC mode.
            if (RemotePc.IsEnabled)
            {
                if (Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(SessionId))
                {
                    try
                    {
                        // Fire-and-forget: no context is created and no reply is awaited.
                        var msg = new MsgEnableDisableDigitizerInput(bEnable);

                        Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(SessionId, msg);
                    }
                    catch (Exception ex)
                    {
                        trace.Except(ex);
                    }
                }
                else
                {
                    // In Remote PC mode, a missing session agent means the enable or disable
                    // request is dropped.
                    trace.Log(FunctionTraceLevel.Ten, "(!) Critical error: SessionAgent not registered for sessionId: {0}", SessionId);
                }
            }

            trace.Exit();
        }        

        /// <summary>
        /// Sends a start-shell message to the user agent, not the session agent, for this
        /// SessionId.
        /// </summary>
        public void RequestStartShell()
        {
            var trace = FunctionTrace.Enter();

            if (Singleton<CommunicationChannelsFacade>.Instance.UserAgentIsRegistered(SessionId))
            {
                try
                {
                    trace.Log(FunctionTraceLevel.Twenty, "Sending MsgStartShell to UserAgent SessionId: {0}", SessionId);

                    var msg = new MsgStartShell();

                    // The stress event on the next line fires as soon as this send returns,
                    // without waiting for the shell to report back; if the send throws, the event
                    // is skipped.
                    Singleton<CommunicationChannelsFacade>.Instance.UserAgentSendMessage(SessionId, msg);
                    // Line to fire the ShellLaunchComplete event
                    CDE.IcaStressEvent.Cde_ShellLaunchComplete((uint)SessionId);
                }
                catch (Exception ex)
                {
                    trace.Except(ex);
                }
            }
            else
            {
                // With no registered user agent, neither the message nor the stress event is sent.
                trace.Log(FunctionTraceLevel.Ten, "(!) Critical error: UserAgent not registered for sessionId: {0}", SessionId);
            }

            trace.Exit();
        }

        /// <summary>
        /// Sends a stop-shell message to the user agent; unlike the start request, no event follows
        /// it.
        /// </summary>
        public void RequestStopShell()
        {
            var trace = FunctionTrace.Enter();

            if (Singleton<CommunicationChannelsFacade>.Instance.UserAgentIsRegistered(SessionId))
            {
                try
                {
                    trace.Log(FunctionTraceLevel.Twenty, "Sending MsgStopShell to UserAgent SessionId: {0}", SessionId);

                    var msg = new MsgStopShell();

                    Singleton<CommunicationChannelsFacade>.Instance.UserAgentSendMessage(SessionId, msg);
                }
                catch (Exception ex)
                {
                    trace.Except(ex);
                }
            }
            else
            {
                trace.Log(FunctionTraceLevel.Ten, "(!) Critical error: UserAgent not registered for sessionId: {0}", SessionId);
            }

            trace.Exit();
        }

        /// <summary>
        /// Signals the global named event "Global\\PICASHELL_LOCKSESSION" so that whatever waits on
        /// it is told of the lock; this goes through the event rather than the agent channels.
        /// </summary>
        public void NotifyShellRemoteConsoleOnLock()
        {
            var trace = FunctionTrace.Enter();

            try
            {
                // OpenExisting throws when no process has created the event yet or access is
                // refused; that is caught below. Modify is the only right asked for, and it is the
                // one Set needs. The using block closes this process's handle to the event after
                // signalling.
                using (var hLockSession = EventWaitHandle.OpenExisting("Global\\PICASHELL_LOCKSESSION", EventWaitHandleRights.Modify))
                {
                    // Set returns false when signalling fails; this only changes which message is
                    // logged.
                    if (!hLockSession.Set())
                    {
                        trace.Log(FunctionTraceLevel.Ten, "Failed to set Global\\PICASHELL_LOCKSESSION event");
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Twenty, "Succeeded to set Global\\PICASHELL_LOCKSESSION event");
                    }
                }
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }

            trace.Exit();
        }        
        
        /// <summary>
        /// Asks the session agent to start the user agent. This is the only request here whose
        /// unregistered-agent message is not marked critical.
        /// </summary>
        public void RequestStartUserAgent()
        {
            var trace = FunctionTrace.Enter(FunctionTraceLevel.Twenty);

            if (Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(SessionId))
            {
                try
                {
                    trace.Log(FunctionTraceLevel.Twenty, "Sending MsgStartPicaUserAgent to SessionAgent SessionId: {0}", SessionId);

                    var msg = new MsgStartPicaUserAgent();

                    // Fire-and-forget send; whether the user agent really starts shows up only
                    // when it registers, which UserAgentIsRegistered then reports.
                    Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(SessionId, msg);
                }
                catch (Exception ex)
                {
                    trace.Except(ex);
                }
            }
            else
            {
                trace.Log(FunctionTraceLevel.Ten, "SessionAgent not registered for sessionId: {0}", SessionId);
            }

            trace.Exit();
        }

        public void RequestDismissScreenSaver()
        {
            var trace = FunctionTrace.Enter(FunctionTraceLevel.Thirty);

            // When dismissing the screen saver is turned off in PorticaService the method does
            // nothing.
            if (PorticaService.IsDismissScreenSaverEnabled)
            {
                if (Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(SessionId))
                {
                    try
                    {
                        var msg = new MsgDismissScreenSaverReq();

                        // Sent without a context or reply; the outcome is not reported back.
                        Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(SessionId, msg);
                    }
                    catch (Exception ex)
                    {
                        trace.Except(ex);
                    }
                }
                else
                {
                    trace.Log(FunctionTraceLevel.Ten, "(!) Critical error: SessionAgent not registered for sessionId: {0}", SessionId);
                }
            }

            trace.Exit();
        }
        
        /// <summary>
        /// Grants the user given by userSid read, write, attribute, permission-read and Synchronize
        /// access to the FUS choice dialog hook pipe server.
        /// </summary>
        public void AddUserAccessRightsToCommunicationChannelFusChoiceDialog(string userSid)
        {
            var trace = FunctionTrace.Enter();

            try
            {
                // Read, Write, ReadAttributes, WriteAttributes, ReadExtendedAttributes, WriteExtendedAttributes, ReadPermissions
                var rule = new PipeAccessRule(new SecurityIdentifier(userSid),
                    PipeAccessRights.ReadData |
                    PipeAccessRights.WriteData |
                    PipeAccessRights.ReadAttributes |
                    PipeAccessRights.WriteAttributes |
                    PipeAccessRights.ReadExtendedAttributes |
                    PipeAccessRights.WriteExtendedAttributes |
                    PipeAccessRights.ReadPermissions |
                    // Add Synchronize (otherwise agent pipe gets disconnected every time command/message is sent)
                    PipeAccessRights.Synchronize,
                    AccessControlType.Allow);

                // new SecurityIdentifier above throws on a malformed SID string; that exception,
                // like one from the pipe server, is caught and logged, and no rule is added.
                Singleton<CommunicationChannelFusChoiceDialogHookServer>.Instance.NPServer.AddPipeSecurityAccessRule(rule);
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }

            trace.Exit();
        }
        
        /// <summary>
        /// Builds a rule identical to the one in the Add counterpart and asks the same pipe server
        /// to remove it; keep the rights lists of the pair the same when changing either one.
        /// </summary>
        public void RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(string userSid)
        {
            var trace = FunctionTrace.Enter();

            try
            {
                // Read, Write, ReadAttributes, WriteAttributes, ReadExtendedAttributes, WriteExtendedAttributes, ReadPermissions
                var rule = new PipeAccessRule(new SecurityIdentifier(userSid),
                    PipeAccessRights.ReadData |
                    PipeAccessRights.WriteData |
                    PipeAccessRights.ReadAttributes |
                    PipeAccessRights.WriteAttributes |
                    PipeAccessRights.ReadExtendedAttributes |
                    PipeAccessRights.WriteExtendedAttributes |
                    PipeAccessRights.ReadPermissions |
                    // Add Synchronize (otherwise agent pipe gets disconnected every time command/message is sent)
                    PipeAccessRights.Synchronize,
                    AccessControlType.Allow);

                // A malformed SID or a failure in the pipe server is logged, and the method
                // returns normally.
                Singleton<CommunicationChannelFusChoiceDialogHookServer>.Instance.NPServer.RemovePipeSecurityAccessRule(rule);
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }

            trace.Exit();
        }        
        
        /// <summary>
        /// Same rule as the other pipe methods, added to the user agent pipe server so a process of
        /// that user can use the user agent channel.
        /// </summary>
        public void AddUserAccessRightsToCommunicationChannelUserAgent(string userSid)
        {
            var trace = FunctionTrace.Enter();

            try
            {
                // Read, Write, ReadAttributes, WriteAttributes, ReadExtendedAttributes, WriteExtendedAttributes, ReadPermissions
                var rule = new PipeAccessRule(new SecurityIdentifier(userSid),
                    PipeAccessRights.ReadData |
                    PipeAccessRights.WriteData |
                    PipeAccessRights.ReadAttributes |
                    PipeAccessRights.WriteAttributes |
                    PipeAccessRights.ReadExtendedAttributes |
                    PipeAccessRights.WriteExtendedAttributes |
                    PipeAccessRights.ReadPermissions |
                    // Add Synchronize (otherwise agent pipe gets disconnected every time command/message is sent)
                    PipeAccessRights.Synchronize,
                    AccessControlType.Allow);

                // Failures, including a bad SID string, are logged and not rethrown.
                Singleton<CommunicationChannelUserAgentServer>.Instance.NPServer.AddPipeSecurityAccessRule(rule);
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }

            trace.Exit();
        }        
        
        /// <summary>
        /// Mirrors AddUserAccessRightsToCommunicationChannelUserAgent with an identical rule, so
        /// the pair stays symmetric for the same SID.
        /// </summary>
        public void RemoveUserAccessRightsFromCommunicationChannelUserAgent(string userSid)
        {
            var trace = FunctionTrace.Enter();

            try
            {
                // Read, Write, ReadAttributes, WriteAttributes, ReadExtendedAttributes, WriteExtendedAttributes, ReadPermissions
                var rule = new PipeAccessRule(new SecurityIdentifier(userSid),
                    PipeAccessRights.ReadData |
                    PipeAccessRights.WriteData |
                    PipeAccessRights.ReadAttributes |
                    PipeAccessRights.WriteAttributes |
                    PipeAccessRights.ReadExtendedAttributes |
                    PipeAccessRights.WriteExtendedAttributes |
                    PipeAccessRights.ReadPermissions |
                    // Add Synchronize (otherwise agent pipe gets disconnected every time command/message is sent)
                    PipeAccessRights.Synchronize,
                    AccessControlType.Allow);

                // Removal goes to the same user agent pipe server that the Add method changed.
                Singleton<CommunicationChannelUserAgentServer>.Instance.NPServer.RemovePipeSecurityAccessRule(rule);
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }

            trace.Exit();
        }        
        
        /// <summary>
        /// Adds the same user rule to the pipe server behind the ICA interface channel.
        /// </summary>
        public void AddUserAccessRightsToCommunicationChannelIcaIface(string userSid)
        {
            var trace = FunctionTrace.Enter();

            try
            {
                // Read, Write, ReadAttributes, WriteAttributes, ReadExtendedAttributes, WriteExtendedAttributes, ReadPermissions
                var rule = new PipeAccessRule(new SecurityIdentifier(userSid),
                    PipeAccessRights.ReadData |
                    PipeAccessRights.WriteData |
                    PipeAccessRights.ReadAttributes |
                    PipeAccessRights.WriteAttributes |
                    PipeAccessRights.ReadExtendedAttributes |
                    PipeAccessRights.WriteExtendedAttributes |
                    PipeAccessRights.ReadPermissions |
                    // Add Synchronize (otherwise agent pipe gets disconnected every time command/message is sent)
                    PipeAccessRights.Synchronize,
                    AccessControlType.Allow);

                // Exceptions from SID parsing or from the pipe server are caught and logged.
                Singleton<CommunicationChannelIcaIfaceServer>.Instance.NPServer.AddPipeSecurityAccessRule(rule);
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }

            trace.Exit();
        }        
        
        /// <summary>
        /// Mirrors AddUserAccessRightsToCommunicationChannelIcaIface with the identical rule for
        /// the same SID.
        /// </summary>
        public void RemoveUserAccessRightsFromCommunicationChannelIcaIface(string userSid)
        {
            var trace = FunctionTrace.Enter();

            try
            {
                // Read, Write, ReadAttributes, WriteAttributes, ReadExtendedAttributes, WriteExtendedAttributes, ReadPermissions
                var rule = new PipeAccessRule(new SecurityIdentifier(userSid),
                    PipeAccessRights.ReadData |
                    PipeAccessRights.WriteData |
                    PipeAccessRights.ReadAttributes |
                    PipeAccessRights.WriteAttributes |
                    PipeAccessRights.ReadExtendedAttributes |
                    PipeAccessRights.WriteExtendedAttributes |
                    PipeAccessRights.ReadPermissions |
                    // Add Synchronize (otherwise agent pipe gets disconnected every time command/message is sent)
                    PipeAccessRights.Synchronize,
                    AccessControlType.Allow);

                // Removal targets the ICA interface pipe server, matching the Add counterpart.
                Singleton<CommunicationChannelIcaIfaceServer>.Instance.NPServer.RemovePipeSecurityAccessRule(rule);
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }

            trace.Exit();
        }        

        /// <summary>
        /// Clears the session-locked-before-disconnect flag, so later reads of it see false until
        /// other code sets it again.
        /// </summary>
        public void ResetSessionLockedBeforeDisconnect()
        {
            _bSessionLockedBeforeDisconnect = false;
        }
        
        /// <summary>
        /// Writes the session's username and domain into the configuration manager as one XML
        /// update built from a configuration document.
        /// </summary>
        protected void SetUsernameDomainInConfigurationManager(string username, string domain)
        {
            var trace = FunctionTrace.Enter();

            try
            {
                var doc = new ConfigurationDocument();

                doc.Set(ConfigSession.Username, username);
                doc.Set(ConfigSession.Domain, domain);

                // The document is serialized under a "Config" root with the "Portica.xsd" schema
                // name and then passed to Update; if building or updating fails, the exception is
                // logged and the method returns normally.
                Singleton<ConfigurationManager>.Instance.Update(doc.CreateXml(@"Config", @"Portica.xsd"));
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }

            trace.Exit();
        }
    }
}
