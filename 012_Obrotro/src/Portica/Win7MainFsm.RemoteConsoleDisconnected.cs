/*
 * Event handlers for four states of a per-session Windows state machine:
 * RemoteConsoleDisconnectedLockPending, RemoteConsoleDisconnectedLocked, RemoteConsoleLoggingOff
 * and RemoteSessionLoggedOut. Every handler takes the triggering FsmEvent and an
 * FsmTransitionResult, wraps its work in a FunctionTrace enter/exit pair, and reports the outcome
 * through the result; most set success unconditionally. The handlers share the FSM's session state
 * (SessionId, SessionKey, UserSid, UserTokenHandle, Username, Domain, credential flags) and act on
 * it through process-wide singletons. Pre-logon grants the user's SID access to the communication
 * pipes and the logoff handlers revoke it. Logoff and disconnect paths notify the broker first,
 * then hand display, KVM and HID digitizer input back to the local console, and finally destroy
 * the session parameters and the FSM itself.
 */
#region using directives

using System;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Obrotro.Portica.Base;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;

#endregion

namespace Obrotro.Portica
{
    #region class: Win7MainFsm

    internal partial class Win7MainFsm : WinBaseFsm
    {
        #region FSM state: RemoteConsoleDisconnectedLockPending

        /// <summary>
        /// Records the coming logoff with the print manager, which also receives the user token
        /// handle, and with Euem. No session state is torn down here; that is left to the Logoff
        /// handler for this state.
        /// </summary>
        private void RemoteConsoleDisconnectedLockPending_OnPreLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            Singleton<PrintManager>.Instance.NotifyUserLogoff(SessionId, UserTokenHandle);
            Singleton<Euem>.Instance.RecordLogOff(SessionId);
            transitionResult.SetSuccess();

            functionTrace.Exit();
        }

        /// <summary>
        /// Full logoff teardown. It marks the session as pre-logoff and notifies the broker, then
        /// returns display, KVM and digitizer input to the local console and tells the print and
        /// state managers. Session parameters and the FSM are destroyed only when delayed logoff
        /// notification is off. Pipe access rights for UserSid are removed last, undoing the grant
        /// made in RemoteSessionLoggedOut_OnPreLogon.
        /// </summary>
        private void RemoteConsoleDisconnectedLockPending_OnLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // No special processing to remote console-specific session parameters (i.e. restore local
            // user) as the PostQueuedEvent() in RemoteConsoleDisconnected_OnRemoteConsoleConnect()
            // loads the same local user; it would be double-processing and wasteful to consumer.

            SessionParametersSetSessionInPreLogoff(true);

            // The pre-logoff notice is sent whatever the delay setting is; only the final logoff
            // notice and the teardown below depend on it.
            Singleton<BrokerAgentFacade>.Instance.NotifyPreLogoff(SessionKey, SessionId);

            // The feature usage flag keys are copied under the SessionKey string before
            // NotifyLogoff and deleted after it, so they exist for the whole call.
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                // !PorticaService.IsDelayLogoffNotificationEnabled: double-processing of NotifyLogoff() triggered by XenDesktop
                CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());

                Singleton<BrokerAgentFacade>.Instance.NotifyLogoff(SessionKey, SessionId);

                DeleteFeatureUsageFlagKeys();
            }

            CeipLogSessionTerminateEvent();

            // Display, KVM session end and re-enabling HID digitizer input form one sequence that
            // recurs in most handlers of the disconnected states; keep its order the same
            // everywhere.
            DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();

            EnableDisableHIDDigitizerInputDevices(true);

            Singleton<PrintManager>.Instance.NotifyConsoleLogoff(UserSid);

            Singleton<StateManager>.Instance.NotifyConsoleLogoff(UserSid);

            // Tested a second time because the console logoff notices above must run in both
            // modes, while the destruction of the session parameters and the FSM must not.
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                // !PorticaService.IsDelayLogoffNotificationEnabled: double-processing of destroying SessionParameters and WinFsm
                // triggered by NotifyLogoff() in Brokered mode
                SessionParametersDestroyAllExceptSessionKey();

                // DestroyAllExceptSessionKey leaves the key in place, so it gets its own step.
                // DestroyWinFsm is called last, after everything else in this block has used
                // SessionId and SessionKey.
                SessionParametersDestroySessionKey();

                Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);
            }

            {
                // Remove user access right from communication pipes.
                RemoveUserAccessRightsFromCommunicationChannelUserAgent(UserSid);
                RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(UserSid);
                RemoveUserAccessRightsFromCommunicationChannelIcaIface(UserSid);
            }

            // Success is reported in both delay modes, so the transition completes even when the
            // broker notice and teardown were skipped.
            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Locking while the lock is pending only raises the locked-state event; no display or
        /// device change is made.
        /// </summary>
        private void RemoteConsoleDisconnectedLockPending_OnLock(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            SetSessionInLockedStateEvent();
            transitionResult.SetSuccess();

            functionTrace.Exit();
        }

        /// <summary>
        /// Gives display, KVM and digitizer input back to the local console without touching the
        /// session parameters or notifying the broker.
        /// </summary>
        private void RemoteConsoleDisconnectedLockPending_OnConsoleDisconnect(FsmEvent evet,
                                                                              FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();

            EnableDisableHIDDigitizerInputDevices(true);

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Same local-console handover as on console disconnect; the remote session side is handled
        /// by the FSM that posted this event.
        /// </summary>
        private void RemoteConsoleDisconnectedLockPending_OnSwitchToRemoteSession(FsmEvent evt,
                                                                                  FsmTransitionResult
                                                                                      transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();

            EnableDisableHIDDigitizerInputDevices(true);

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Only logs the SID carried by the event, which RemoteSessionLoggedOut_OnPreLogon posts
        /// when the new user differs from this console's user; no handover happens at this stage.
        /// </summary>
        private void RemoteConsoleDisconnectedLockPending_OnSwitchToRemoteSessionFusNotice(FsmEvent evt,
                                                                                           FsmTransitionResult
                                                                                               transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            var switchToRemoteSessionFusNoticeEvt = evt as FsmEventSwitchToRemoteSessionFusNotice;

            functionTrace.Log(FunctionTraceLevel.Verbose, "UserSid: {0}", switchToRemoteSessionFusNoticeEvt.UserSid);

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Once the different user is accepted, the console performs the same local-console
        /// handover as for a same-user switch.
        /// </summary>
        private void RemoteConsoleDisconnectedLockPending_OnSwitchToRemoteSessionFusAccept(FsmEvent evt,
                                                                                           FsmTransitionResult
                                                                                               transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();

            EnableDisableHIDDigitizerInputDevices(true);

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Power suspend returns display and input devices to the local console, just as a
        /// disconnect does.
        /// </summary>
        private void RemoteConsoleDisconnectedLockPending_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();

            EnableDisableHIDDigitizerInputDevices(true);

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Shutdown is accepted with no cleanup in this state.
        /// </summary>
        private void RemoteConsoleDisconnectedLockPending_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Ctrl+Alt+Del in this state runs the handover at once; compare the Locked state's
        /// handler, which first waits and stops listeners.
        /// </summary>
        private void RemoteConsoleDisconnectedLockPending_OnCtrlAltDel(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            DisplayManager.SwitchDisplayToLocal(true);
            Singleton<KVMControl>.Instance.SessionEnd();

            EnableDisableHIDDigitizerInputDevices(true);

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Service stop hands display, KVM and digitizer input back to the local console before the
        /// result is reported.
        /// </summary>
        private void RemoteConsoleDisconnectedLockPending_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();

            EnableDisableHIDDigitizerInputDevices(true);

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        #endregion FSM state: RemoteConsoleDisconnectedLockPending

        #region FSM state: RemoteConsoleDisconnectedLocked

        /// <summary>
        /// Logoff commands get the shared generic handling, which sets the transition result
        /// itself.
        /// </summary>
        private void RemoteConsoleDisconnectedLocked_OnLogoffUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            Generic_OnLogoffUserCmd(evt, transitionResult);

            functionTrace.Exit();
        }

        /// <summary>
        /// Same pre-logoff recording as in the LockPending state.
        /// </summary>
        private void RemoteConsoleDisconnectedLocked_OnPreLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            Singleton<PrintManager>.Instance.NotifyUserLogoff(SessionId, UserTokenHandle);
            Singleton<Euem>.Instance.RecordLogOff(SessionId);
            transitionResult.SetSuccess();

            functionTrace.Exit();
        }

        /// <summary>
        /// Same teardown sequence as RemoteConsoleDisconnectedLockPending_OnLogoff; when changing
        /// either one, keep the two in step.
        /// </summary>
        private void RemoteConsoleDisconnectedLocked_OnLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // No special processing to remote console-specific session parameters (i.e. restore local
            // user) as the PostQueuedEvent() in RemoteConsoleDisconnected_OnRemoteConsoleConnect()
            // loads the same local user; it would be double-processing and wasteful to consumer.

            SessionParametersSetSessionInPreLogoff(true);

            Singleton<BrokerAgentFacade>.Instance.NotifyPreLogoff(SessionKey, SessionId);

            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                // !PorticaService.IsDelayLogoffNotificationEnabled: double-processing of NotifyLogoff() triggered by XenDesktop
                CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());

                Singleton<BrokerAgentFacade>.Instance.NotifyLogoff(SessionKey, SessionId);

                DeleteFeatureUsageFlagKeys();
            }

            CeipLogSessionTerminateEvent();

            DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();

            EnableDisableHIDDigitizerInputDevices(true);

            Singleton<PrintManager>.Instance.NotifyConsoleLogoff(UserSid);

            Singleton<StateManager>.Instance.NotifyConsoleLogoff(UserSid);

            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                // !PorticaService.IsDelayLogoffNotificationEnabled: double-processing of destroying SessionParameters and WinFsm
                // triggered by NotifyLogoff() in Brokered mode
                SessionParametersDestroyAllExceptSessionKey();

                SessionParametersDestroySessionKey();

                Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);
            }

            {
                // Remove user access right from communication pipes.
                RemoveUserAccessRightsFromCommunicationChannelUserAgent(UserSid);
                RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(UserSid);
                RemoveUserAccessRightsFromCommunicationChannelIcaIface(UserSid);
            }

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Reconnects a disconnected, locked session to the remote console.
        /// Generic_OnRemoteConsoleConnect decides the result; only on success does the post-connect
        /// step run. If post-connect throws, the session is republished as connected and then
        /// disconnected again, and the result stays successful. Any exception escaping that path
        /// forces failure and publishes a Failure session state.
        /// </summary>
        private void RemoteConsoleDisconnectedLocked_OnRemoteConsoleConnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            functionTrace.AOLogSupport(FunctionTraceLevel.Info, "ICA CONNECTION - Reconnecting existing disconnected ICA session to remote console");

            try
            {
                Generic_OnRemoteConsoleConnect(evt, transitionResult);

                if (transitionResult.IsSuccess)
                {
                    try
                    {
                        // The two true flags are passed as they stand; their meaning is defined by
                        // Generic_PostRemoteConsoleConnect.
                        Generic_PostRemoteConsoleConnect(Username, Domain, true, true);
                    }
                    catch (Exception e1)
                    {
                        functionTrace.AOLogSupport(FunctionTraceLevel.Error, "ICA CONNECTION - Reconnection started but could not complete due to error: {0}.", e1.Message);
                        functionTrace.Except(e1);

                        // The connection was already accepted, so key, protocol, Connected state,
                        // user info and remote console info are set again, and the broker is told
                        // of the reconnect before the disconnect is triggered. This leaves broker
                        // and session parameters consistent for the following disconnect.
                        SessionParametersSetSessionKey();
                        SessionParametersSetProtocol(Obrotro.Ica.Protocol.Ica_Label_ICA_Protocol);
                        SessionParametersSetSessionState(Obrotro.Ica.Session_State.Session_State_Connected);
                        SessionParametersSetUserInfo();
                        SessionParametersSetRemoteConsoleInfo();

                        Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(SessionKey, SessionId);

                        // the fsm thread will transition to RemoteConsoleDisconnected on receipt of
                        // OnRemoteConsoleDisconnect().
                        TriggerRemoteConsoleDisconnect();

                        // Success is kept so that this transition completes and the queued
                        // disconnect can move the FSM on.
                        transitionResult.SetSuccess();
                    }
                }
            }
            catch (Exception e2)
            {
                functionTrace.AOLogSupport(FunctionTraceLevel.Error, "ICA CONNECTION - Could not reconnect due to error: {0}.", e2.Message);
                functionTrace.Except(e2);

                // Only flips a success to failure; a result the generic handler already marked
                // failed is left as it is.
                if (transitionResult.IsSuccess)
                {
                    transitionResult.SetFailure();
                }

                // Publishing the protocol with a Failure state lets consumers of the session
                // parameters see that the reconnect failed.
                SessionParametersSetProtocol(Obrotro.Ica.Protocol.Ica_Label_ICA_Protocol);
                SessionParametersSetSessionState(Obrotro.Ica.Session_State.Session_State_Failure);
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Unlock notifies the print manager per session (with the user token) and per console SID,
        /// tells the state manager, and then clears the lock request by passing false.
        /// </summary>
        private void RemoteConsoleDisconnectedLocked_OnUnlock(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            Singleton<PrintManager>.Instance.NotifyUserUnlock(SessionId, UserTokenHandle);
            Singleton<PrintManager>.Instance.NotifyConsoleUnlock(UserSid);

            Singleton<StateManager>.Instance.NotifyConsoleUnlock(UserSid);

            RequestLockWorkstation(false);

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Console disconnect while locked only restores local display and input; session
        /// parameters are kept.
        /// </summary>
        private void RemoteConsoleDisconnectedLocked_OnConsoleDisconnect(FsmEvent evt,
                                                                         FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();

            EnableDisableHIDDigitizerInputDevices(true);

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Same local-console handover as in the LockPending state.
        /// </summary>
        private void RemoteConsoleDisconnectedLocked_OnSwitchToRemoteSession(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();

            EnableDisableHIDDigitizerInputDevices(true);

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Logs only; the accept event below performs the actual handover.
        /// </summary>
        private void RemoteConsoleDisconnectedLocked_OnSwitchToRemoteSessionFusNotice(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            var switchToRemoteSessionFusNoticeEvt = evt as FsmEventSwitchToRemoteSessionFusNotice;

            functionTrace.Log(FunctionTraceLevel.Verbose, "UserSid: {0}", switchToRemoteSessionFusNoticeEvt.UserSid);

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// After the different user is accepted, display and input return to the local console.
        /// </summary>
        private void RemoteConsoleDisconnectedLocked_OnSwitchToRemoteSessionFusAccept(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();

            EnableDisableHIDDigitizerInputDevices(true);

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Power suspend runs the same three handover steps as a disconnect.
        /// </summary>
        private void RemoteConsoleDisconnectedLocked_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            DisplayManager.SwitchDisplayToLocal(true);
            Singleton<KVMControl>.Instance.SessionEnd();
            EnableDisableHIDDigitizerInputDevices(true);

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// No cleanup on shutdown in this state.
        /// </summary>
        private void RemoteConsoleDisconnectedLocked_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Ctrl+Alt+Del while locked and disconnected moves the session to the local console.
        /// </summary>
        private void RemoteConsoleDisconnectedLocked_OnCtrlAltDel(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            functionTrace.AOLogSupport(FunctionTraceLevel.Important,
                "ICA CONNECTION - Ctrl+Alt+Del detected while session was in Disconnected state. Transferring to Local Console.");

            functionTrace.Log("Begin to wait 1 second for Keyboard Filter injected SAS to be taken into account");
            // The FSM thread blocks for 1000 ms so the keyboard filter's injected secure attention
            // sequence is handled before the display switches.
            Thread.Sleep(1000);
            functionTrace.Log("Finished to wait for Keyboard Filter injected SAS to be taken into account");

            DisplayManager.SwitchDisplayToLocal(true);

            // Listeners are stopped here and in no other handler of this state; the arguments are
            // passed unchanged to StackManager.
            Singleton<StackManager>.Instance.StopListenersWithDelay(1, true);

            Singleton<KVMControl>.Instance.SessionEnd();

            EnableDisableHIDDigitizerInputDevices(true);

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        private void RemoteConsoleDisconnectedLocked_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            DisplayManager.SwitchDisplayToLocal(true);

            Singleton<KVMControl>.Instance.SessionEnd();

            EnableDisableHIDDigitizerInputDevices(true);

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        #endregion FSM state: RemoteConsoleDisconnectedLocked

        #region FSM state: RemoteConsoleLoggingOff

        /// <summary>
        /// Unlike the Logoff handlers, this path notifies the broker and tears down
        /// unconditionally, without checking the delayed logoff setting, and it does not touch
        /// display or input devices.
        /// </summary>
        private void RemoteConsoleLoggingOff_OnConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // No special processing to remote console-specific session parameters (i.e. restore local
            // user) as the PostQueuedEvent() in RemoteConsoleDisconnected_OnRemoteConsoleConnect()
            // loads the same local user; it would be double-processing and wasteful to consumer.

            // remove the feature usage flags
            CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());

            // NotifyLogoff is placed between copying and deleting the feature usage flag keys, so
            // the keys exist under SessionKey during the call.
            Singleton<BrokerAgentFacade>.Instance.NotifyLogoff(SessionKey, SessionId);

            DeleteFeatureUsageFlagKeys();

            SessionParametersDestroyAllExceptSessionKey();

            SessionParametersDestroySessionKey();

            // The FSM is destroyed last, after both session parameter steps.
            Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// While logging off, power suspend needs no action.
        /// </summary>
        private void RemoteConsoleLoggingOff_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Shutdown during logoff needs no action.
        /// </summary>
        private void RemoteConsoleLoggingOff_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Service stop during logoff needs no action.
        /// </summary>
        private void RemoteConsoleLoggingOff_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        #endregion FSM state: RemoteConsoleLoggingOff

        #region FSM state: RemoteSessionLoggedOut

        /// <summary>
        /// Ticket handling is shared, and the generic handler sets the transition result.
        /// </summary>
        private void RemoteSessionLoggedOut_OnBrokeredRemoteSessionTicket(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            Generic_OnBrokeredRemoteSessionTicket(evt, transitionResult);

            functionTrace.Exit();
        }

        /// <summary>
        /// Handles authenticator registration for a logged-out remote session and decides whether
        /// stored credentials are sent for single sign-on. Plain credentials are considered only
        /// when a brokered ticket is waiting for the authenticator; RCG credentials only when RCG
        /// SSO is on in the client config. In both cases the credentials are cleared afterwards,
        /// sent or not.
        /// </summary>
        private void RemoteSessionLoggedOut_OnAuthenticatorRegistered(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool isRcgEnabled = false;

            // The IcaSession container is locked only long enough to copy one flag; disposing the
            // locked item at the end of the using block releases it before any credential work
            // starts.
            using (var pica = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                isRcgEnabled = pica.Item.ClientConfig.IsRcgSSOn;
            }

            if (BrokeredRemoteSessionWaitForAuthenticator)
            {
                // If this was set, it means that we have received the indication about the authenticator registration prior to the brokered session ticket.

                BrokeredRemoteSessionWaitForAuthenticator = false;

                if (ValidCredentials)
                {
                    // The logic below is a duplicate on what already exists on the FsmEventRemoteConnect. However, we need a duplicate here too since we have no clue on what decision the user will take on the
                    // reconnect popup so we need to make this decision prior to user making the decision. And since the both events are sequential, the FSM will find a way to pick them up in the right
                    // order which will actually allow us to execute the below logic at the proper time.

                    if (!AlwaysPromptForCredentials() && !KeepLockOnReconnect())
                    {
                        SendSSOnCredentials();
                    }

                    // Cleared whether or not they were sent, so the credentials are not kept past
                    // this event.
                    ClearCredentials();
                }
            }

            if (isRcgEnabled && ValidRcgCredentials)
            {
                bool bAcrEnabled = false;
                bool bAcrConnection = false;
                bool bAcrRequiresReauthentication = false;

                // Send rule: skip only when the connection is roamed and needs reauthentication.
                // For example, connection=false sends whatever the reauth flag is; connection=true
                // with reauth=false sends; connection=true with reauth=true does not.
                RetrieveAcrDecisionBooleans(out bAcrEnabled, out bAcrConnection, out bAcrRequiresReauthentication);

                    if (!bAcrConnection || (bAcrConnection && !bAcrRequiresReauthentication))
                    {
                        // Session not roamed (same user/same device) or, session roamed but device not roamed,
                        // hence sending the credentials for SSO. If session gets transferred, SSO would happen
                        // anyway in RemoteSessionConnect event where user settings are loaded.
                        if (!AlwaysPromptForCredentials() && !KeepLockOnReconnect())
                        {
                            SendSSOnRcgCredentials();
                        }
                    }

                // Cleared regardless of the decision above.
                ClearRcgCredentials();
            }

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Same RCG decision as in RemoteSessionLoggedOut_OnAuthenticatorRegistered, but without
        /// the brokered-ticket branch.
        /// </summary>
        private void RemoteSessionLoggedOut_OnRcgAuthentication(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool isRcgEnabled = false;

            using (var pica = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                isRcgEnabled = pica.Item.ClientConfig.IsRcgSSOn;
            }

            if (isRcgEnabled && ValidRcgCredentials)
            {
                bool bAcrEnabled = false;
                bool bAcrConnection = false;
                bool bAcrRequiresReauthentication = false;

                RetrieveAcrDecisionBooleans(out bAcrEnabled, out bAcrConnection, out bAcrRequiresReauthentication);

                    if (!bAcrConnection || (bAcrConnection && !bAcrRequiresReauthentication))
                    {
                        // Session not roamed (same user/same device) or, session roamed but device not roamed,
                        // hence sending the credentials for SSO. If session gets transferred, SSO would happen
                        // anyway in RemoteSessionConnect event where user settings are loaded.
                        if (!AlwaysPromptForCredentials() && !KeepLockOnReconnect())
                        {
                            SendSSOnRcgCredentials();
                        }
                    }

                ClearRcgCredentials();
            }
            else if (!isRcgEnabled && ValidRcgCredentials)
            {
                functionTrace.Log(FunctionTraceLevel.Warning, "RCG Credentials are valid but IsRcgSSOn is false => do not send RCG Credentials");
            }

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Records the logging-on user's SID, grants it access to the three communication pipes,
        /// and then looks for another FSM that this logon takes over from. The remote console FSM
        /// is checked first and the remote session FSM for the same user second; at most one of
        /// them is updated.
        /// </summary>
        private void RemoteSessionLoggedOut_OnPreLogon(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            var preLogonEvt = evt as FsmEventPreLogon;

            // Pre-logon ends any wait for the authenticator, so a later AuthenticatorRegistered
            // event skips the plain-credential branch.
            BrokeredRemoteSessionWaitForAuthenticator = false;

            functionTrace.Log(FunctionTraceLevel.Info, "UserSid: {0}", preLogonEvt.UserSid);
            UserSid = preLogonEvt.UserSid;

            {
                // Add user access right to communication pipes.
                AddUserAccessRightsToCommunicationChannelUserAgent(UserSid);
                AddUserAccessRightsToCommunicationChannelFusChoiceDialog(UserSid);
                AddUserAccessRightsToCommunicationChannelIcaIface(UserSid);
            }

            WinBaseFsm winBaseFsm = null;

            // Only a remote console FSM that already has a user counts; one with an empty UserSid
            // falls through to the remote session lookup.
            if (Singleton<SessionManager>.Instance.LookupRemoteConsoleFsm(out winBaseFsm) && !String.IsNullOrEmpty(winBaseFsm.UserSid))
            {
                // Remote Console Session (shadowing scenario) -> first MSRDP session, second ICA session
                // FSM for remote console already exists, send SwitchToRemoteSession event
                // and transfer ICA protocol parameters to remote console session

                if (UserSid == winBaseFsm.UserSid)
                {
                    // identical users
                    functionTrace.Log("Found FSM for remote console with same user => send SwitchToRemoteSession to remote console FSM with UserSid: {0}", this.UserSid);
                    // Same user: the console FSM is told to switch to this remote session. Each
                    // Transfer call copies this FSM's last reconnect flag, encryption level,
                    // license result and brokered SID into the console FSM.
                    FsmEventSwitchToRemoteSession evtSwitchToRemoteSession =
                        new FsmEventSwitchToRemoteSession(SessionId, UserSid);
                    winBaseFsm.PostQueuedEvent(evtSwitchToRemoteSession);
                    // Blocks this FSM's thread, with no timeout, until the console FSM has
                    // processed the event, so the transfers below happen after the switch.
                    evtSwitchToRemoteSession.ProcessIndicator.WaitOne();

                    winBaseFsm.TransferLastIsReconnectFromOtherFsm(this);
                    winBaseFsm.TransferLastEncryptionLevelFromOtherFsm(this);
                    winBaseFsm.TransferLastLicenseResultFromOtherFsm(this);
                    winBaseFsm.TransferLastBrokeredUserSid(this);

                    // Clears the console FSM's record of having been locked before disconnect.
                    winBaseFsm.ResetSessionLockedBeforeDisconnect();
                }
                else
                {
                    // different users
                    functionTrace.Log("Found FSM for remote console with different user => send SwitchToRemoteSessionFusNotice to remote console FSM with UserSid: {0}", winBaseFsm.UserSid);
                    // Different user: only a notice is posted, which the console FSM's FusNotice
                    // handlers just log; no state is transferred.
                    FsmEventSwitchToRemoteSessionFusNotice evtSwitchToRemoteSessionFusN =
                        new FsmEventSwitchToRemoteSessionFusNotice(SessionId, UserSid);
                    winBaseFsm.PostQueuedEvent(evtSwitchToRemoteSessionFusN);
                    evtSwitchToRemoteSessionFusN.ProcessIndicator.WaitOne();
                }
            }
            else
            {
                // Second ICA session, FSM for remote console in disconnected state
                WinBaseFsm winBaseFsmRemoteSession = null;

                // The `!= this` check prevents this FSM from matching itself when it is already
                // registered for the same user.
                if (Singleton<SessionManager>.Instance.LookupRemoteSessionFsmForUser(UserSid, out winBaseFsmRemoteSession) &&
                    winBaseFsmRemoteSession != this)
                {
                    // Session reconnect with 2+ ICA sessions, only takeover not handled here

                    // (2 ICA session) copy losted session info
                    functionTrace.Log("Found FSM for remote session with same user => remote session reconnect or takeover with UserSid: {0}", winBaseFsmRemoteSession.UserSid);

                    winBaseFsmRemoteSession.TransferLastIsReconnectFromOtherFsm(this);
                    winBaseFsmRemoteSession.TransferLastEncryptionLevelFromOtherFsm(this);
                    winBaseFsmRemoteSession.TransferLastLicenseResultFromOtherFsm(this);
                    winBaseFsmRemoteSession.TransferLastBrokeredUserSid(this);
                    // Unlike the console case, the last remote session connection validation
                    // status is also transferred here.
                    winBaseFsmRemoteSession.TransferLastRemoteSessionValidateConnectionStatus(this);
                }
                else
                {
                    functionTrace.Log("Unable to find FSM for remote session with same user => no specific processing required for remote session pre-logon with UserSid: {0}", UserSid);
                }
            }

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Stores the username and domain from the logon event, opens the user token and runs the
        /// remote session post-connect steps. Any exception triggers a remote session disconnect,
        /// and success is reported either way, so the logon transition always completes.
        /// </summary>
        private void RemoteSessionLoggedOut_OnLogon(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            var logonEvt = evt as FsmEventLogon;

            try
            {
                functionTrace.Log(FunctionTraceLevel.Debug, "Username: {0} Domain: {1}", logonEvt.Username, logonEvt.Domain);

                Username = logonEvt.Username;
                Domain = logonEvt.Domain;

                InitializeUserTokenHandle();

                Generic_PostRemoteSessionConnect(Username, Domain, false);
            }
            catch (Exception e)
            {
                functionTrace.Except(e);

                // Trigger a remote session disconnect, so the winfsm transitions
                // to RemoteSessionLoggedOut.
                TriggerRemoteSessionDisconnect(false);
            }

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// A remote disconnect after logout destroys all session parameters, the session key last,
        /// and then this FSM.
        /// </summary>
        private void RemoteSessionLoggedOut_OnRemoteDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            SessionParametersDestroyAllExceptSessionKey();

            SessionParametersDestroySessionKey();

            Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Console disconnect after logout uses the same teardown as a remote disconnect.
        /// </summary>
        private void RemoteSessionLoggedOut_OnConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            SessionParametersDestroyAllExceptSessionKey();

            SessionParametersDestroySessionKey();

            Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Power suspend after logout needs no action.
        /// </summary>
        private void RemoteSessionLoggedOut_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            var functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        #endregion FSM state: RemoteSessionLoggedOut

    }

    #endregion class: Win7MainFsm
}
