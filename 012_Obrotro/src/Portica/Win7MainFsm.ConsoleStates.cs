/*
 * Handles the console-side events of the Win7 main session state machine across the logged-on,
 * locked, lock-pending, disconnected and logging-off states, plus the entry and exit of the
 * remote-console-logged-out state. Each handler receives the event and a transition result, traces
 * its entry and exit, updates the session parameters, notifies the singleton broker, print, state
 * and session managers, and then marks the result as success or failure so the state machine knows
 * whether to take the transition. The handlers share the session's SessionId, SessionKey, UserSid,
 * UserTokenHandle, Username and Domain. Broker notifications that carry feature usage are wrapped
 * in the same order each time: copy the flag keys, notify, then delete them. The remote console
 * paths use nested try blocks, so a failure after a successful connect still leaves the session in
 * a recorded state.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Reflection;

using Obrotro.Ica;
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    /// <summary>
    ///   Explicit FSM for Win7 main session
    /// </summary>
    internal partial class Win7MainFsm : WinBaseFsm
    {
        #region Transitions - Console Logged On
        /// <summary>
        /// Handles a remote console connect while the console is logged on. The workstation lock is
        /// requested before the generic connect runs, so a lock request is issued even if the
        /// connect later fails. The outcome of the generic connect is read back from
        /// transitionResult rather than returned.
        /// </summary>
        private void ConsoleLoggedOn_OnRemoteConsoleConnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                RequestLockWorkstation(true);

                Generic_OnRemoteConsoleConnect(evt, transitionResult);

                // Post-connect work runs only after the generic connect reports success. A failed
                // connect keeps whatever result the generic handler set.
                if (transitionResult.IsSuccess)
                {
                    try
                    {
                        // This path passes false as the last flag, while the locked and
                        // disconnected remote console paths pass true.
                        Generic_PostRemoteConsoleConnect(Username, Domain, true, false);
                    }
                    catch (Exception e)
                    {
                        // Post-connect failed after the connection was made. The parameters are
                        // rewritten as an active ICA remote console with user info, the broker is
                        // told of a reconnect, and a remote console disconnect is triggered. All
                        // of this happens before success is forced.
                        trace.Except(e);

                        SessionParametersSetSessionKey();
                        SessionParametersSetProtocol(Protocol.Ica);
                        SessionParametersSetSessionState(Session_State.Active);
                        SessionParametersSetUserInfo();
                        SessionParametersSetRemoteConsoleInfo();

                        Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(SessionKey, SessionId);

                        TriggerRemoteConsoleDisconnect();

                        // Success is forced so the transition is still taken even though
                        // post-connect threw. The disconnect triggered above handles the session
                        // from here.
                        transitionResult.SetSuccess();
                    }
                }
            }
            catch (Exception e)
            {
                // Catches failures from the lock request, the generic connect, or the recovery
                // block above. Any success is turned into failure so the transition is refused,
                // and the parameters go back to an active console session.
                trace.Except(e);

                // A result that is already a failure is left as it is. Only a success is flipped.
                if (transitionResult.IsSuccess)
                {
                    transitionResult.SetFailure();
                }

                SessionParametersSetProtocol(Protocol.Console);
                SessionParametersSetSessionState(Session_State.Active);
            }

            trace.Exit();
        }

        /// <summary>
        /// Moves a logged-on console to disconnected. Console info is destroyed and the protocol
        /// cleared to None before the broker is notified, so the recorded state matches the
        /// disconnect it is told about.
        /// </summary>
        private void ConsoleLoggedOn_OnConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            SessionParametersDestroyConsoleInfo();

            SessionParametersSetProtocol(Protocol.None);
            SessionParametersSetSessionState(Session_State.Disconnected);

            // The feature usage flag keys are copied under the session id and the key string just
            // before the broker call and deleted just after. They exist only around that
            // notification.
            CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());

            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);

            DeleteFeatureUsageFlagKeys();

            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// Power, shutdown, Ctrl+Alt+Del and service stop have no side effects in this state. The
        /// handler only accepts the event so the configured transition is taken.
        /// </summary>
        private void ConsoleLoggedOn_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleLoggedOn_OnPowerResume(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleLoggedOn_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleLoggedOn_OnCtrlAltDel(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleLoggedOn_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// Logoff commands are delegated entirely to the shared handler, which sets the transition
        /// result itself.
        /// </summary>
        private void ConsoleLoggedOn_OnLogoffUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            Generic_OnLogoffUserCmd(evt, transitionResult);

            trace.Exit();
        }
        #endregion

        #region Transitions - Console Locked
        /// <summary>
        /// Pre-logoff only tells the print manager of the user logoff, passing the session id and
        /// the user token handle while the session still holds them.
        /// </summary>
        private void ConsoleLocked_OnPreLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            Singleton<PrintManager>.Instance.NotifyUserLogoff(SessionId, UserTokenHandle);

            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// Logs off from the locked console. The session is first flagged as being in pre-logoff,
        /// and then the broker receives the pre-logoff notification unconditionally.
        /// </summary>
        private void ConsoleLocked_OnLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            SessionParametersSetSessionInPreLogoff(true);

            // Notify the Broker Agent of Pre-Logoff, and of Logoff only if the configuration setting
            // to delay the logoff notification is DISABLED
            Singleton<BrokerAgentFacade>.Instance.NotifyPreLogoff(SessionKey, SessionId);
            // When delayed logoff notification is enabled, only pre-logoff reaches the broker
            // here. The logoff notification and its feature key bracket are skipped.
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());

                Singleton<BrokerAgentFacade>.Instance.NotifyLogoff(SessionKey, SessionId);

                DeleteFeatureUsageFlagKeys();
            }

            // The print and state managers learn of the console logoff whether or not the broker
            // notification is delayed.
            Singleton<PrintManager>.Instance.NotifyConsoleLogoff(UserSid);
            Singleton<StateManager>.Instance.NotifyConsoleLogoff(UserSid);


            // Only need to cleanup the session destruction
            // if the logoff notification is not being delayed
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                // Session parameters other than the key are destroyed first, then the key itself.
                // With delay enabled, both the parameters and this session's FSM are kept.
                SessionParametersDestroyAllExceptSessionKey();
                SessionParametersDestroySessionKey();

                // Removes this session's state machine by id. This happens only in the non-delayed
                // case, together with the parameter teardown above.
                Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);
            }
            // The user's access rights on the three communication channels are removed in both the
            // delayed and the non-delayed case.
            RemoveUserAccessRightsFromCommunicationChannelUserAgent(UserSid);
            RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(UserSid);
            RemoveUserAccessRightsFromCommunicationChannelIcaIface(UserSid);
            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// Unlock tells the print manager using the session id and user token, and the state
        /// manager using the user SID. The result is always success.
        /// </summary>
        private void ConsoleLocked_OnUnlock(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            Singleton<PrintManager>.Instance.NotifyUserUnlock(SessionId, UserTokenHandle);

            Singleton<StateManager>.Instance.NotifyConsoleUnlock(UserSid);

            transitionResult.SetSuccess();

            Debug.Assert(transitionResult.IsSuccess);
            trace.Exit();
        }

        /// <summary>
        /// Handles a remote console connect while the console is locked. The event must be an
        /// FsmEventRemoteConsoleConnect: the cast used for logging sits outside the try, so an
        /// event of another type throws out of the handler instead of reaching the failure branch.
        /// </summary>
        private void ConsoleLocked_OnRemoteConsoleConnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            trace.AOLogSupport(FunctionTraceLevel.MODERATE_TRACING, "ICA CONNECTION - Attempting to reconnect from local console to ICA Connection (possible Remote PC scenario). TransactionId: {0}", ((FsmEventRemoteConsoleConnect)(evt)).Connection.TransactionId);

            try
            {
                Generic_OnRemoteConsoleConnect(evt, transitionResult);

                // After a successful connect, the local console side is torn down first. Console
                // info is destroyed, the session is marked disconnected, and the broker is
                // notified of a disconnect inside the feature key bracket. The logged-on path does
                // not send this disconnect.
                if (transitionResult.IsSuccess)
                {
                    SessionParametersDestroyConsoleInfo();

                    SessionParametersSetProtocol(Protocol.None);
                    SessionParametersSetSessionState(Session_State.Disconnected);

                    CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());

                    Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);

                    DeleteFeatureUsageFlagKeys();

                    try
                    {
                        // This path passes true as the last flag, unlike the logged-on handler.
                        Generic_PostRemoteConsoleConnect(Username, Domain, true, true);
                    }
                    catch (Exception e)
                    {
                        // Same recovery as the logged-on path. The session is re-recorded as an
                        // active ICA remote console, the broker gets a reconnect, a remote console
                        // disconnect is triggered, and success is forced.
                        trace.Except(e);

                        SessionParametersSetSessionKey();
                        SessionParametersSetProtocol(Protocol.Ica);
                        SessionParametersSetSessionState(Session_State.Active);
                        SessionParametersSetUserInfo();
                        SessionParametersSetRemoteConsoleInfo();

                        Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(SessionKey, SessionId);

                        TriggerRemoteConsoleDisconnect();

                        transitionResult.SetSuccess();
                    }
                }
            }
            catch (Exception e)
            {
                // This runs whether the failure happened before or after the disconnect
                // notification above. In both cases the parameters are set back to an active
                // console and any success becomes failure.
                trace.Except(e);

                if (transitionResult.IsSuccess)
                {
                    transitionResult.SetFailure();
                }

                SessionParametersSetProtocol(Protocol.Console);
                SessionParametersSetSessionState(Session_State.Active);
            }

            trace.Exit();
        }

        private void ConsoleLocked_OnConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            SessionParametersDestroyConsoleInfo();

            SessionParametersSetProtocol(Protocol.None);
            SessionParametersSetSessionState(Session_State.Disconnected);

            CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());

            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);

            DeleteFeatureUsageFlagKeys();

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleLocked_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleLocked_OnPowerResume(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleLocked_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleLocked_OnCtrlAltDel(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleLocked_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleLocked_OnLogoffUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            Generic_OnLogoffUserCmd(evt, transitionResult);

            trace.Exit();
        }
        #endregion

        #region Transitions - Console Lock Pending
        /// <summary>
        /// Pre-logoff while a lock is pending behaves the same as in the locked state: only the
        /// print manager is told.
        /// </summary>
        private void ConsoleLockPending_OnPreLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            Singleton<PrintManager>.Instance.NotifyUserLogoff(SessionId, UserTokenHandle);

            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// Logoff while a lock is pending follows the locked-state sequence. The
        /// delayed-notification setting decides whether the broker logoff, the parameter teardown
        /// and the FSM destruction happen here.
        /// </summary>
        private void ConsoleLockPending_OnLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            SessionParametersSetSessionInPreLogoff(true);

            // Notify the Broker Agent of Pre-Logoff, and of Logoff only if the configuration setting
            // to delay the logoff notification is DISABLED
            Singleton<BrokerAgentFacade>.Instance.NotifyPreLogoff(SessionKey, SessionId);
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());

                Singleton<BrokerAgentFacade>.Instance.NotifyLogoff(SessionKey, SessionId);

                DeleteFeatureUsageFlagKeys();
            }

            Singleton<PrintManager>.Instance.NotifyConsoleLogoff(UserSid);
            Singleton<StateManager>.Instance.NotifyConsoleLogoff(UserSid);


            // Only need to cleanup the session destruction
            // if the logoff notification is not being delayed
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                SessionParametersDestroyAllExceptSessionKey();
                SessionParametersDestroySessionKey();

                Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);
            }
            RemoveUserAccessRightsFromCommunicationChannelUserAgent(UserSid);
            RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(UserSid);
            RemoveUserAccessRightsFromCommunicationChannelIcaIface(UserSid);
            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// The lock completes from the pending state. The full parameter set is rebuilt as an
        /// active console session with key, protocol, state, user info and console info, and the
        /// broker is notified of a reconnect.
        /// </summary>
        private void ConsoleLockPending_OnLock(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            SessionParametersSetSessionKey();
            SessionParametersSetProtocol(Protocol.Console);
            SessionParametersSetSessionState(Session_State.Active);
            SessionParametersSetUserInfo();
            SessionParametersSetConsoleInfo();
            Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(SessionKey, SessionId);

            // The locked-state event is set only after the parameters are written and the broker
            // is notified.
            SetSessionInLockedStateEvent();

            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// Disconnect while a lock is pending follows the same sequence as the other console
        /// disconnects: clear console info, mark disconnected, then notify inside the feature key
        /// bracket.
        /// </summary>
        private void ConsoleLockPending_OnConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            SessionParametersDestroyConsoleInfo();

            SessionParametersSetProtocol(Protocol.None);
            SessionParametersSetSessionState(Session_State.Disconnected);

            CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());

            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);

            DeleteFeatureUsageFlagKeys();

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleLockPending_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleLockPending_OnPowerResume(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleLockPending_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleLockPending_OnCtrlAltDel(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleLockPending_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }
        #endregion

        #region Transitions - Console Disconnected
        /// <summary>
        /// Reconnects the local console. Only the protocol and state are reset; the key and user
        /// info stay as recorded before. Console info destroyed at disconnect is not recreated
        /// here.
        /// </summary>
        private void ConsoleDisconnected_OnConsoleConnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            SessionParametersSetProtocol(Protocol.Console);
            SessionParametersSetSessionState(Session_State.Active);

            Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(SessionKey, SessionId);

            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// Remote session connect from the disconnected console. A post-connect failure triggers a
        /// remote session disconnect with false, and the result is success either way.
        /// </summary>
        private void ConsoleDisconnected_OnRemoteConnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                Generic_PostRemoteSessionConnect(Username, Domain, true);
            }
            catch (Exception e)
            {
                trace.Except(e);
                TriggerRemoteSessionDisconnect(false);
            }

            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// Switch to remote console uses the shared switch handler and then the same post-connect
        /// and recovery as the locked path, with true as the last flag.
        /// </summary>
        private void ConsoleDisconnected_OnSwitchToRemoteConsole(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                Generic_OnSwitchToRemoteConsole(evt, transitionResult);

                if (transitionResult.IsSuccess)
                {
                    try
                    {
                        Generic_PostRemoteConsoleConnect(Username, Domain, true, true);
                    }
                    catch (Exception e)
                    {
                        trace.Except(e);

                        SessionParametersSetSessionKey();
                        SessionParametersSetProtocol(Protocol.Ica);
                        SessionParametersSetSessionState(Session_State.Active);
                        SessionParametersSetUserInfo();
                        SessionParametersSetRemoteConsoleInfo();

                        Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(SessionKey, SessionId);

                        TriggerRemoteConsoleDisconnect();

                        transitionResult.SetSuccess();
                    }
                }
            }
            catch (Exception e)
            {
                // Unlike the two remote console connect handlers, this outer catch only turns
                // success into failure and leaves the session parameters unchanged.
                trace.Except(e);

                if (transitionResult.IsSuccess)
                {
                    transitionResult.SetFailure();
                }
            }

            trace.Exit();
        }

        private void ConsoleDisconnected_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleDisconnected_OnPowerResume(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleDisconnected_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleDisconnected_OnCtrlAltDel(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleDisconnected_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// Logoff from the disconnected state does not check the delay setting. Pre-logoff, logoff,
        /// parameter teardown, FSM destruction and access right removal always run in that order.
        /// </summary>
        private void ConsoleDisconnected_OnLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            SessionParametersSetSessionInPreLogoff(true);

            Singleton<BrokerAgentFacade>.Instance.NotifyPreLogoff(SessionKey, SessionId);

            CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());

            Singleton<BrokerAgentFacade>.Instance.NotifyLogoff(SessionKey, SessionId);

            DeleteFeatureUsageFlagKeys();

            Singleton<PrintManager>.Instance.NotifyConsoleLogoff(UserSid);
            Singleton<StateManager>.Instance.NotifyConsoleLogoff(UserSid);

            SessionParametersDestroyAllExceptSessionKey();
            SessionParametersDestroySessionKey();

            Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);
            RemoveUserAccessRightsFromCommunicationChannelUserAgent(UserSid);
            RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(UserSid);
            RemoveUserAccessRightsFromCommunicationChannelIcaIface(UserSid);
            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// Pre-logoff from the disconnected state only tells the print manager, the same as in the
        /// other console states.
        /// </summary>
        private void ConsoleDisconnected_OnPreLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            Singleton<PrintManager>.Instance.NotifyUserLogoff(SessionId, UserTokenHandle);

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleDisconnected_OnLogoffUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            Generic_OnLogoffUserCmd(evt, transitionResult);

            trace.Exit();
        }
        #endregion

        #region Transitions - Console Logging Off
        /// <summary>
        /// A console disconnect while logging off finishes the logoff. The broker gets the logoff
        /// inside the feature key bracket, the parameters are destroyed (key last), and the
        /// session's FSM is removed.
        /// </summary>
        private void ConsoleLoggingOff_OnConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());

            Singleton<BrokerAgentFacade>.Instance.NotifyLogoff(SessionKey, SessionId);

            DeleteFeatureUsageFlagKeys();

            SessionParametersDestroyAllExceptSessionKey();
            SessionParametersDestroySessionKey();

            Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);

            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// Suspend, shutdown and service stop are accepted without side effects while logging off.
        /// </summary>
        private void ConsoleLoggingOff_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleLoggingOff_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void ConsoleLoggingOff_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }
        #endregion
        
        #region Transitions - Remote Console Logged Out
        /// <summary>
        /// Starts the auto-logon timer when the state is entered.
        /// </summary>
        private void RemoteConsoleLoggedOut_EntryHandler(FsmEvent evt, FsmState previousState)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Enable a timer so that a auto-logon will occur after the remote
            // console has been idle for a specific period of time.
            StartAutoLogonTimer();

            trace.Exit();
        }

        /// <summary>
        /// Stops the timer when the state is left. Paired with the entry handler, this keeps the
        /// timer running only while the session stays in this state.
        /// </summary>
        private void RemoteConsoleLoggedOut_LeaveHandler(FsmEvent evt, FsmState previousState)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Disable the auto-logon timer, in the case a user initiated
            // any action against this session during the waiting period.
            StopAutoLogonTimer();

            trace.Exit();
        }
        #endregion
    }
}
