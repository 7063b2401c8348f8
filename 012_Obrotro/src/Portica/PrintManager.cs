/*
 * Relays user session changes to the print manager and tracks the printer state of a remote
 * console session. The logon, unlock and logoff notifications become a request to the session's
 * agent, and the caller blocks until the reply arrives. The other route calls CtxPrn under the
 * user's token, and it is chosen only when NotifyPrintManagerServiceDirectly is true. The
 * remaining methods share fields guarded by _lock. Remote console logon resets the state to Idle,
 * and shell launch moves it to Connected or Reconnected. A stack shutdown moves it to Disconnected
 * or Ended and disconnects printers. Later logons or unlocks by the same SID step the state toward
 * Idle.
 */
namespace Obrotro.Portica
{
    using System;
    using System.Diagnostics;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using System.ServiceProcess;
    using Microsoft.Win32;
    using Utils.Advapi32;

    using Utils.Diagnostics;
    using Utils.Kernel32;
    using Base;
    using Interop;

    /// <summary>
    /// Every caller shares one instance through Singleton, so the session state fields below are
    /// shared by every caller and are guarded by _lock.
    /// </summary>
    internal class PrintManager
    {
        internal static PrintManager Instance
        {
            // Returns the same object on each access, so state set by one notification is seen by
            // the next.
            get { return Singleton<PrintManager>.Instance; }
        }


        /// <summary>
        /// Because this getter returns false, each NotifyUser method takes the indirect,
        /// agent-based branch.
        /// </summary>
        public static bool NotifyPrintManagerServiceDirectly
        {
            get
            {
                // we'll always do it via the service.
                return false;
            }
        }

        #region NotifyXX

        /// <summary>
        /// NotifyPrinterService User Logon
        /// </summary>
        public void NotifyUserLogon(int sessionId, IntPtr userTokenHandle)
        {
            // Opens a trace entry that the matching Exit call below closes once the branch has
            // run.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // The direct branch needs the user's token, and the indirect branch needs only the
            // session id. Each method receives both values so that either branch can run.
            if (PrintManager.NotifyPrintManagerServiceDirectly)
            {
                // old... should no longer be used
                this.NotifyPrintManagerServiceDirect(SessionChangeReason.SessionLogon, userTokenHandle);
            }
            else
            {
                // this is the way we should be notifying the print manager service
                this.NotifyPrintManagerServiceIndirect(SessionChangeReason.SessionLogon, sessionId);
            }
            // This line is reached only if the chosen branch returns normally. The indirect branch
            // catches its own send and receive errors, but its argument check throws before that
            // try block.
            functionTrace.Exit();
        }

        /// <summary>
        /// NotifyPrinterService User Unlock
        /// </summary>
        public void NotifyUserUnlock(int sessionId, IntPtr userTokenHandle)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            if (PrintManager.NotifyPrintManagerServiceDirectly)
            {
                // old... should no longer be used
                this.NotifyPrintManagerServiceDirect(SessionChangeReason.SessionUnlock, userTokenHandle);
            }
            else
            {
                // this is the way we should be notifying the print manager service
                this.NotifyPrintManagerServiceIndirect(SessionChangeReason.SessionUnlock, sessionId);
            }
            functionTrace.Exit();
        }

        /// <summary>
        /// NotifyPrinterService User Logoff
        /// </summary>
        public void NotifyUserLogoff(int sessionId, IntPtr userTokenHandle)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            if (PrintManager.NotifyPrintManagerServiceDirectly)
            {
                // old... should no longer be used
                this.NotifyPrintManagerServiceDirect(SessionChangeReason.SessionLogoff, userTokenHandle);
            }
            else
            {
                // this is the way we should be notifying the print manager service
                this.NotifyPrintManagerServiceIndirect(SessionChangeReason.SessionLogoff, sessionId);
            }
            functionTrace.Exit();
        }

        /// <summary>
        /// The actual logic that that sends a message to the Session Agent (which in turn sends it to the server's Service Agent) requesting a
        /// printer refresh.
        ///
        /// There's a potential for a performance hit if this is being done on many sessions (we have to wait for a response from each session's
        /// Session Agent).
        /// </summary>
        private void NotifyPrintManagerServiceIndirect(SessionChangeReason sessionChangeReason, int sessionId)
        {
            // Uses the plain FunctionTrace.Enter, not the Enter helper below, so this trace does
            // not log the printer and stack states.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            functionTrace.Log(
                FunctionTraceLevel.Info,
                "SessionChangeReason: {0} SessionId: {1}",
                sessionChangeReason,
                sessionId
                );

            // Only the three listed reasons are accepted. Any other value throws before anything
            // is sent, and the exception reaches the NotifyUser caller because it is outside the
            // try block.
            switch (sessionChangeReason)
            {
                case SessionChangeReason.SessionLogon:
                case SessionChangeReason.SessionUnlock:
                case SessionChangeReason.SessionLogoff:
                    break;
                default:
                    {
                        // The argument name passed here is only a string written into the
                        // exception.
                        throw new ArgumentOutOfRangeException("sessionChageReason");
                    }
            }

            //
            // See if our session agent has registered yet...
            //
            if (Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(sessionId))
            {
                // The reason travels as its integer value, so the agent receives the numeric code
                // of SessionLogon, SessionUnlock or SessionLogoff together with the session id.
                MsgNotifyPrinterServiceReq messageToSend = new MsgNotifyPrinterServiceReq(
                    (int)sessionChangeReason,
                    sessionId
                    );

                // Declared outside the try block so it stays at 0 if EnterSendReceiveContext fails
                // before assigning it.
                int sendReceiveLinkId = 0;

                // Any failure from here on is caught below and only logged, so a caller never
                // learns that the notification failed. It only ever sees the argument exception
                // thrown above.
                try
                {
                    //
                    // Send MsgNotifyPrinterServiceReq
                    //
                    // Create a send/receive context... and send MsgNotifyPrinternServiceReq to our session agent
                    SendReceiveContext messageContext = Singleton<SendReceiveManager>.Instance.EnterSendReceiveContext(messageToSend);
                    // caputure linkid for later use
                    sendReceiveLinkId = messageContext.LinkedId;
                    // The linked id is logged so the matching response can be tied to this request
                    // in the trace. The context is created from the message before the message is
                    // sent.
                    functionTrace.Log(FunctionTraceLevel.Verbose, "Sending MsgNotifyPrinterServiceReq with linkedId: {0}", sendReceiveLinkId);
                    // send MsgNotifyPrinternServiceReq to our session agent
                    Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(sessionId, messageToSend);

                    //
                    // Wait for MsgNotifyPrinterServiceRsp
                    //
                    // Wait for MsgNotifyPrinterServiceRsp to be sent back from our session agent
                    functionTrace.Log(FunctionTraceLevel.Verbose, "Before waiting to receive MsgNotifyPrinterServiceRsp with linkedId: {0}", sendReceiveLinkId);
                    Singleton<SendReceiveManager>.Instance.WaitForSendReceiveContext(messageContext);    // defaults to infinite wait...
                    // Reaching this line means the wait has finished. Because the wait has no
                    // limit, a session agent that never replies keeps this thread here, and the
                    // caller holds no lock while it waits.
                    functionTrace.Log(FunctionTraceLevel.Verbose, "After waiting to receive MsgNotifyPrinterServiceRsp with linkedId: {0}", sendReceiveLinkId);

                    //
                    // Process MsgNotifyPrinterServiceRsp
                    //
                    // Pull the MessageResp out of the send/receive context... and finish up
                    Singleton<SendReceiveManager>.Instance.LeaveSendReceiveContext(messageContext);

                    // The reply is read only after LeaveSendReceiveContext has run for this
                    // context.
                    Message replyMessage = messageContext.MessageToReceive;
                    // Two checks must both pass to count as success: the message type code must be
                    // NotifyPrinterServiceRsp, and the runtime object must be a
                    // MsgNotifyPrinterServiceRsp. Each failure only writes an error trace, and
                    // nothing is retried.
                    if (replyMessage.MessageType == Message.MessageTypeNotifyPrinterServiceRsp)
                    {
                        // Covers a message that carries the right type code but was built as some
                        // other class.
                        if (replyMessage is MsgNotifyPrinterServiceRsp)
                        {
                            functionTrace.Log(FunctionTraceLevel.Verbose, "Succeeded to receive MsgNotifyPrinterServiceRsp with linkedId: {0}", sendReceiveLinkId);
                        }
                        else
                        {
                            functionTrace.Log(
                                FunctionTraceLevel.Error,
                                "Received message of message type: {0} within invalid runtime object of type: {1}",
                                replyMessage.MessageType,
                                replyMessage.GetType()
                                );
                        }
                    }
                    else
                    {
                        functionTrace.Log(
                            FunctionTraceLevel.Error,
                            "Received unexpected message of message type: {0}",
                            replyMessage.MessageType
                            );
                    }
                }
                catch (Exception e)
                {
                    // Logs the exception and goes on to Exit, so the printer refresh is simply
                    // skipped for this session.
                    functionTrace.Except(e);
                }
            }
            else
            {
                // Nothing is queued or retried when the agent has not registered. The notification
                // for this session is dropped.
                functionTrace.Log(FunctionTraceLevel.Error, "SessionAgent not registered for sessionId: {0}", sessionId);
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Notifies the print manager in-process. It duplicates the user's token, sets the copy as
        /// hUserToken, and calls the matching CtxPrn wrapper while impersonating the user. The
        /// caller keeps ownership of userTokenHandle, and this method closes only the duplicate.
        /// </summary>
        private void NotifyPrintManagerServiceDirect(SessionChangeReason sessionChangeReason, IntPtr userTokenHandle)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            functionTrace.Log(
                FunctionTraceLevel.Info,
                "SessionChangeReason: {0} UserTokenHandle: {1}",
                sessionChangeReason,
                userTokenHandle
                );

            switch (sessionChangeReason)
            {
                case SessionChangeReason.SessionLogon:
                case SessionChangeReason.SessionUnlock:
                case SessionChangeReason.SessionLogoff:
                    break;
                default:
                    {
                        throw new ArgumentOutOfRangeException("sessionChageReason");
                    }
            }

            // Starts at zero so the finally block can tell whether DuplicateToken produced a
            // handle that has to be closed.
            IntPtr duplicatedUserTokenHandle = IntPtr.Zero;

            try
            {
                // The struct is built before the token is duplicated, so it exists even when
                // duplication fails. In that case it is never passed to native code.
                WLX_NOTIFICATION_INFO wlxNotificationInfo = new WLX_NOTIFICATION_INFO();
                // Records the struct's marshalled size in its own Size field before it goes to
                // native code by reference.
                wlxNotificationInfo.Size = Marshal.SizeOf<WLX_NOTIFICATION_INFO>(wlxNotificationInfo);

                // The duplicate is made at impersonation level. If duplication fails, the error is
                // logged and no notification is sent.
                if (!Advapi32.DuplicateToken(
                    userTokenHandle,
                    Advapi32.SecurityImpersonationLevel.Impersonation,
                    ref duplicatedUserTokenHandle))
                {
                    // Read right after the failed call so that no other interop call can overwrite
                    // the thread's last error first.
                    int lastError = Marshal.GetLastWin32Error();
                    functionTrace.Log(
                        FunctionTraceLevel.Error,
                        "Advapi32.DuplicateToken failed with last error: {0}",
                        lastError
                        );
                }
                else
                {
                    functionTrace.Log(
                        FunctionTraceLevel.Verbose,
                        "Advapi32.DuplicateToken succeeded with handle: {0}",
                        duplicatedUserTokenHandle
                        );

                    //populate the windows logon parameter object
                    wlxNotificationInfo.hUserToken = duplicatedUserTokenHandle;

                    // The identity is built from the caller's original token, not the duplicate.
                    // Disposing it does not affect the duplicate handle stored in the struct.
                    using (WindowsIdentity user = new WindowsIdentity(userTokenHandle))
                    {
                        // Impersonation ends when this using block ends, so the native call below
                        // is the only work done as the user.
                        using (user.Impersonate())
                        {
                            //
                            // Do final notification call here, impersonate to prevent issues relating to the write acls on .ini files that print manager uses.
                            //
                            switch (sessionChangeReason)
                            {
                                case SessionChangeReason.SessionLogon:
                                    {
                                        CtxPrn.NotifyPrinterServiceUserLogon(ref wlxNotificationInfo);

                                        break;
                                    }
                                case SessionChangeReason.SessionUnlock:
                                    {
                                        CtxPrn.NotifyPrinterServiceUserUnlock(ref wlxNotificationInfo);

                                        break;
                                    }
                                case SessionChangeReason.SessionLogoff:
                                    {
                                        CtxPrn.NotifyPrinterServiceUserLogoff(ref wlxNotificationInfo);

                                        break;
                                    }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                functionTrace.Except(e);
            }
            finally
            {
                // Runs on success, on logged failure and on exceptions alike, so the duplicated
                // token is closed once whatever path is taken.
                if (duplicatedUserTokenHandle != IntPtr.Zero)
                {
                    // The duplicate is closed only after the native call has returned, so the
                    // handle in the struct stays valid for the whole call.
                    Kernel32.CloseHandle(duplicatedUserTokenHandle);
                }
            }

            functionTrace.Exit();
        }

        #endregion

        #region TS7 specific methods

        #region States, Evaluate and Set

        /// <summary>
        /// Console logon by the user who owns the remote console session moves the state one step
        /// toward Idle. Logons by other users only leave a trace.
        /// </summary>
        public void NotifyConsoleLogon(string userSid)
        {
            var trace = Enter(MethodInfo.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Info, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);

                // An ordinal, case-sensitive string comparison. After a logoff clears the field,
                // only an empty SID would still match.
                if (userSid == _remoteConsoleUserSid)
                {
                    // Called while _lock is held, which EvaluateEndedSessionState relies on
                    // because it does not take the lock itself.
                    EvaluateEndedSessionState();
                }
            }

            Exit(trace);
        }

        /// <summary>
        /// Applies the same rule as console logon, for a logon into a remote session. Example: in
        /// state Disconnected, a logon by the matching SID moves the state to Ended, and a second
        /// such event moves it to Idle.
        /// </summary>
        public void NotifyRemoteSessionLogon(string userSid)
        {
            var trace = Enter(MethodInfo.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Info, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);

                if (userSid == _remoteConsoleUserSid)
                {
                    EvaluateEndedSessionState();
                }
            }

            Exit(trace);
        }

        /// <summary>
        /// Records which user owns the remote console and marks that user as logged on. The state
        /// resets to Idle whatever it was before.
        /// </summary>
        public void NotifyRemoteConsoleLogon(string userSid)
        {
            var trace = Enter(MethodInfo.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Info, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);

                // This SID is the one that the later logon, unlock and logoff notifications are
                // compared against.
                _remoteConsoleUserSid   = userSid;
                _remoteConsoleLoggedOn  = true;

                // The reset is unconditional, so a logon here discards a pending Disconnected or
                // Ended state.
                SetState(SessionState.Idle);
            }

            Exit(trace);
        }

        /// <summary>
        /// Console unlock by the remote console user advances the state the same way that console
        /// logon does.
        /// </summary>
        public void NotifyConsoleUnlock(string userSid)
        {
            var trace = Enter(MethodInfo.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Info, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);

                if (userSid == _remoteConsoleUserSid)
                {
                    EvaluateEndedSessionState();
                }
            }

            Exit(trace);
        }

        /// <summary>
        /// Remote session unlock by the remote console user advances the state the same way that
        /// remote session logon does.
        /// </summary>
        public void NotifyRemoteSessionUnlock(string userSid)
        {
            var trace = Enter(MethodInfo.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Info, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);

                if (userSid == _remoteConsoleUserSid)
                {
                    EvaluateEndedSessionState();
                }
            }

            Exit(trace);
        }

        /// <summary>
        /// Only traces the event. No field or state is changed.
        /// </summary>
        public void NotifyRemoteConsoleUnlock(string userSid)
        {
            var trace = Enter(MethodInfo.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Info, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);
            }

            Exit(trace);
        }

        /// <summary>
        /// Logoff at the console by the remote console user clears the ownership fields. The
        /// session state itself is left as it is.
        /// </summary>
        public void NotifyConsoleLogoff(string userSid)
        {
            var trace = Enter(MethodInfo.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Info, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);

                // After this, SetStackState treats a shutdown as Ended rather than Disconnected,
                // because _remoteConsoleLoggedOn is false.
                if (userSid == _remoteConsoleUserSid)
                {
                    _remoteConsoleUserSid = String.Empty;
                    _remoteConsoleLoggedOn = false;
                }
            }

            Exit(trace);
        }

        /// <summary>
        /// Remote session logoff by the remote console user clears the ownership fields the same
        /// way, without changing the state.
        /// </summary>
        public void NotifyRemoteSessionLogoff(string userSid)
        {
            var trace = Enter(MethodInfo.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Info, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);

                if (userSid == _remoteConsoleUserSid)
                {
                    _remoteConsoleUserSid  = String.Empty;
                    _remoteConsoleLoggedOn = false;
                }
            }

            Exit(trace);
        }

        /// <summary>
        /// Clears ownership whatever SID is passed. The argument is only written to the trace.
        /// </summary>
        public void NotifyRemoteConsoleLogoff(string userSid)
        {
            var trace = Enter(MethodInfo.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Info, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);

                // The session state is not reset here, so a state already set stays until the next
                // logon or shell launch changes it.
                _remoteConsoleUserSid = String.Empty;
                _remoteConsoleLoggedOn = false;
            }

            Exit(trace);
        }

        /// <summary>
        /// Marks the session as up once the shell starts. The state becomes Reconnected when the
        /// previous state was Disconnected, and Connected in every other case, including Ended and
        /// Idle.
        /// </summary>
        public void NotifyRemoteConsoleLaunchShell()
        {
            var trace = Enter(MethodInfo.GetCurrentMethod());

            lock (_lock)
            {
                // Example: after a shutdown while the user stayed logged on (state Disconnected),
                // a new shell gives Reconnected, and a fresh start from Idle gives Connected.
                SetState(_sessionState == SessionState.Disconnected ? SessionState.Reconnected : SessionState.Connected);
            }

            Exit(trace);
        }

        /// <summary>
        /// Stores the session id that SetStackState passes to CtxPrn.DisconnectSession. Until this
        /// is called, that id is 0.
        /// </summary>
        public void NotifyNewRemoteConsoleSession(int sessionId)
        {
            var trace = Enter(MethodInfo.GetCurrentMethod());

            trace.Log(FunctionTraceLevel.Info, "SessionId: {0}", sessionId);

            lock (_lock)
            {
                // Only the assignment is locked. The trace above runs outside the lock because it
                // reads only the argument, not shared state.
                _remoteConsoleSessionId = sessionId;
            }

            Exit(trace);
        }

        /// <summary>
        /// Any stack state other than Connected is treated as a shutdown. Printers are disconnected
        /// only when the state is Connected or Reconnected; other states just record the new stack
        /// state.
        /// </summary>
        public void SetStackState(StackManager.StackState newStackState)
        {
            // Uses the trace overload that also logs the incoming stack state next to the current
            // printer and stack states.
            var trace = Enter(MethodInfo.GetCurrentMethod(), newStackState);

            lock (_lock)
            {
                // A transition to Connected only updates _stackState below, without touching the
                // session state or printers.
                if (newStackState != StackManager.StackState.Connected)
                {
                    // If this is the case we're doing a session shutdown and must disconnect printers...
                    switch (_sessionState)
                    {
                        // A shutdown disconnects printers only from Connected or Reconnected. From
                        // Idle, Disconnected or Ended it only records the new stack state, so
                        // repeated shutdowns disconnect once.
                        case SessionState.Connected:
                        case SessionState.Reconnected:
                            {
                                // Example: state Connected with the remote console user still
                                // logged on becomes Disconnected, and a later logon or unlock by
                                // that SID moves it on. Without a logged-on user the state goes
                                // straight to Ended.
                                if (_remoteConsoleLoggedOn)
                                {
                                    SetState(SessionState.Disconnected);
                                }
                                else
                                {
                                    SetState(SessionState.Ended);
                                }

                                // Call PM to disconnect the printers...
                                trace.Log("Disconnecting printers for sessionId: {0}", _remoteConsoleSessionId);
                                // The native call is made while _lock is held, so other
                                // notifications wait until it returns.
                                CtxPrn.DisconnectSession(_remoteConsoleSessionId);
                                break;
                            }
                    }
                }

                // Stored for every transition, including Connected. Within this class the value is
                // only read for tracing.
                _stackState = newStackState;
            }

            Exit(trace);
        }

        /// <summary>
        /// Steps the state toward Idle: Disconnected becomes Ended, and Ended becomes Idle. All
        /// other states are left unchanged. Callers must hold _lock.
        /// </summary>
        private void EvaluateEndedSessionState()
        {
            var trace = Enter(MethodInfo.GetCurrentMethod());

            // Only one step is taken per call, so reaching Idle from Disconnected takes two
            // matching logon or unlock events.
            switch (_sessionState)
            {
                case SessionState.Disconnected:
                    {
                        SetState(SessionState.Ended);
                        break;
                    }

                case SessionState.Ended:
                    {
                        SetState(SessionState.Idle);
                        break;
                    }
            }

            Exit(trace);
        }

        /// <summary>
        /// Updates both the local field and HotCache's PrintSessionState, so code reading the cache
        /// sees each transition. Callers hold _lock, which keeps the two values in step.
        /// </summary>
        private void SetState(SessionState state)
        {
            var trace = Enter(MethodInfo.GetCurrentMethod());

            _sessionState = state;

            // This is the only place that writes PrintSessionState in this class. Any direct
            // assignment to _sessionState would leave the cache stale.
            Singleton<HotCache>.Instance.PrintSessionState = state;

            Exit(trace);
        }
        #endregion

        #region Trace Helpers
        /// <summary>
        /// Opens a trace at Info level that logs the current printer state and stack state on
        /// entry.
        /// </summary>
        private FunctionTrace Enter(MethodBase method)
        {
            return FunctionTrace.Enter(
                method,
                FunctionTraceLevel.Info,
                "Printers: {0} Stack: {1}",
                _sessionState,
                _stackState
                );
        }

        /// <summary>
        /// Adds the requested stack state, so a trace shows the before and after states of
        /// SetStackState.
        /// </summary>
        private FunctionTrace Enter(MethodBase method, StackManager.StackState newStackState)
        {
            return FunctionTrace.Enter(
                method,
                FunctionTraceLevel.Info,
                "Printers: {0} Stack: {1} NewStack: {2}",
                _sessionState,
                _stackState,
                newStackState
                );
        }

        /// <summary>
        /// Logs the printer state on exit, so together with Enter the trace shows how one call
        /// changed it.
        /// </summary>
        private void Exit(FunctionTrace trace)
        {
            trace.Exit("Printers: {0}", _sessionState);
        }

        #endregion

        #endregion

        #region Fields

        /// <summary>
        /// Guards every field below. The Notify methods and SetStackState hold it while they read
        /// or change state.
        /// </summary>
        private readonly Object _lock                                   = new Object();
        /// <summary>
        /// Starts at Idle. It is changed only through SetState, which also updates HotCache.
        /// </summary>
        private SessionState _sessionState                              = SessionState.Idle;
        /// <summary>
        /// The session whose printers are disconnected on shutdown. It is set by
        /// NotifyNewRemoteConsoleSession.
        /// </summary>
        private int _remoteConsoleSessionId                             = 0;
        /// <summary>
        /// SID of the user who owns the remote console. It is empty until NotifyRemoteConsoleLogon
        /// and again after a matching logoff.
        /// </summary>
        private string _remoteConsoleUserSid                            = String.Empty;
        /// <summary>
        /// Decides whether a shutdown leaves the state at Disconnected (true) or at Ended (false).
        /// </summary>
        private bool _remoteConsoleLoggedOn                             = false;
        /// <summary>
        /// Starts as Shutdown. Within this class it is written by SetStackState and read only for
        /// tracing.
        /// </summary>
        private StackManager.StackState _stackState                     = StackManager.StackState.Shutdown;
        #endregion

        #region Types

        /// <summary>
        /// The explicit values 0 to 4 are the values stored in HotCache.PrintSessionState.
        /// </summary>
        internal enum SessionState
        {
            Idle            = 0,
            Connected       = 1,
            Reconnected     = 2,
            Disconnected    = 3,
            Ended           = 4,
        }

        #endregion
    }
}
