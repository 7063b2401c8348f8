/*
 * Event, entry and leave handlers for one Windows session's state machine, covering the
 * remote-console-locked, reconnect-locked, disconnected-logged-out and disconnected-locked states.
 * Each event handler receives an FsmEvent and an FsmTransitionResult. It acts on shared singletons
 * (print manager, state manager, broker agent facade, KVM control, session manager) and on the
 * inherited per-session state (SessionId, SessionKey, UserSid, credentials). It then marks the
 * result successful, or failed in the few handlers that catch exceptions. Entry handlers start a
 * disconnect timer and disable SAS filtering, and the matching leave handlers undo both.
 * Disconnects repeat one sequence: copy the feature usage flag keys, notify the broker agent,
 * delete those keys, clean up the session; teardown destroys session parameters with the session
 * key last.
 */
#pragma warning disable
 using System;
 using System.Reflection;
 using System.Security.AccessControl;
 using System.Security.Principal;
 using Obrotro.Diagnostics;
 using Obrotro.Portica.Base;
 using Obrotro.Utils.Diagnostics;

 /// <summary>
/// This namespace contains the classes for the core service (PicaSvc)
///   of Obrotro Communication Agent
/// </summary> 
namespace Obrotro.Portica
{
     internal partial class Win7MainFsm : WinBaseFsm
    {
        /// <summary>
        /// Once the user agent registers while the remote console is locked, only the shell is
        /// started; no session parameters or broker notifications are touched.
        /// </summary>
        private void RemoteConsoleLocked_OnUserAgentRegistered(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			RequestStartShell();
			transitionResult.SetSuccess();
			trace.Exit();
		}

		/// <summary>
		/// RCG credentials arriving in this state are logged and dropped: nothing is sent to the
		/// client and ClearRcgCredentials is not called, yet the transition still succeeds.
		/// </summary>
		private void RemoteConsoleLocked_OnRcgAuthentication(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			trace.Log("Ignoring RCG Credentials for temporary session");
			transitionResult.SetSuccess();
			trace.Exit();
		}	
		/// <summary>
		/// Runs ahead of the logoff handler: the print manager is told the user token is going away
		/// and Euem records the logoff, while all session teardown is left to OnLogoff.
		/// </summary>
		private void RemoteConsoleReconnectLocked_OnPreLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			PrintManager.Instance.NotifyUserLogoff(SessionId, UserTokenHandle);
			Singleton<Euem>.Instance.RecordLogOff(SessionId);
			transitionResult.SetSuccess();
			trace.Exit();
		}

		/// <summary>
		/// Logoff teardown in a fixed order: mark the session as pre-logoff, tell the broker,
		/// optionally send the logoff, clean up, notify the print and state managers, optionally
		/// destroy parameters and the FSM, then revoke channel access for UserSid. Both optional
		/// blocks depend on the same IsDelayLogoffNotificationEnabled flag, so with delay on,
		/// neither the logoff notification nor the destruction happens here.
		/// </summary>
		private void RemoteConsoleReconnectLocked_OnLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

			SessionParametersSetSessionInPreLogoff(true);

			BrokerAgentFacade.Instance.NotifyPreLogoff(SessionKey, SessionId);

			if (!PorticaService.IsDelayLogoffNotificationEnabled)
			{
				// Flag keys are copied before NotifyLogoff and deleted after it, the same bracket
				// the disconnect handlers use around NotifyDisconnect.
				CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());
				BrokerAgentFacade.Instance.NotifyLogoff(SessionKey, SessionId);
				DeleteFeatureUsageFlagKeys();
			}

			/* There is no need to disable Logoff user blocking cap here while transitioning to Console Disconnected State.
             * This will be take care of in the Entry handler of the Console Disconnected state. */
			CleanupSession(WinBaseFsm.EndSessionCaps.All, true);
			// The termination event is logged after CleanupSession, whether or not the
			// delayed-logoff path skips destruction below.
			CeipLogSessionTerminateEvent();

			PrintManager.Instance.NotifyRemoteConsoleLogoff(UserSid);
			StateManager.Instance.NotifyRemoteConsoleLogoff(UserSid);

			if (!PorticaService.IsDelayLogoffNotificationEnabled)
			{
				SessionParametersDestroyAllExceptSessionKey();

				// Destroy the SessionKey last!
				SessionParametersDestroySessionKey();

				// Destroy the session
				Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);
			}

			// Revoke access rights on communication channel so that the user agent cannot connect anymore
			RemoveUserAccessRightsFromCommunicationChannelUserAgent(UserSid);
			// These three removals undo the three grants made in
			// RemoteConsoleDisconnectedLoggedOut_OnPreLogon for the same SID.
			RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(UserSid);
			RemoveUserAccessRightsFromCommunicationChannelIcaIface(UserSid);

			transitionResult.SetSuccess();
			trace.Exit();
		}

		/// <summary>
		/// Decides whether to forward stored Windows and RCG credentials to the reconnecting
		/// client. Windows credentials take this path only when the session is not a smart-card
		/// one; the smart-card handler covers that case. Both kinds are sent only if neither
		/// AlwaysPromptForCredentials nor KeepLockOnReconnect holds and the ACR flags allow it.
		/// </summary>
		private void RemoteConsoleReconnectLocked_OnAuthenticatorRegistered(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
		    bool isRcgSSOn = false;
		    bool bAcrConnection = false;
		    bool bAcrEnabled = false;
		    bool bAcrRequiresReauthentication = false;

            // Not enough to check UserInfo. User may have just hit cancel
            using (LockedItem<IcaSession> icaSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                // The flag is copied out so the IcaSession lock is released before any credential
                // calls below.
                isRcgSSOn = icaSession.Item.ClientConfig.IsRcgSSOn;
            }
            // Fills the three ACR flags used by both credential branches; each is initialised to
            // false, so unset outputs read as "no ACR".
            RetrieveAcrDecisionBooleans(out bAcrEnabled, out bAcrConnection, out bAcrRequiresReauthentication);

            // First check if we have the Windows Credentials 
            if ((ValidDefaultCredentials || ValidOtherCredentials))
            {
                // Smart-card sessions skip this branch entirely, including ClearCredentials,
                // leaving their credentials for the SCard authenticator handler.
                if (!Singleton<HotCache>.Instance.IsSmartCard)
                {
                    // This is the same as !(bAcrConnection && bAcrRequiresReauthentication).
                    // Credentials are withheld only when both are set.
                    if (((!bAcrConnection) || (bAcrConnection && !bAcrRequiresReauthentication)))
                    {
                        // Worked example: ACR connection with reauthentication not required passes
                        // the outer test, but a policy to always prompt still blocks sending.
                        if (!AlwaysPromptForCredentials() && !KeepLockOnReconnect())
                        {
                            // Regardless of the user actual answer, we send back the ssonflag in case the chlient requires it
                            SendSSOnCredentials();
                        }
                    }

                    // Determine if we need to keep the credentials or not
                    if (!bAcrEnabled)
                    {
                        // Windows credentials survive only when ACR is enabled; otherwise they are
                        // cleared whether or not they were sent.
                        ClearCredentials();
                    }
                }
            }
		    
		    // RCG credentials need both the client-side IsRcgSSOn flag and valid stored
		    // credentials; the ACR gate is the same as for Windows credentials.
		    if (isRcgSSOn && ValidRcgCredentials)
            {
                // Truth table: no ACR connection sends; ACR connection without reauthentication
                // sends; ACR connection requiring reauthentication withholds.
                if (((!bAcrConnection) || (bAcrConnection && !bAcrRequiresReauthentication)))
                {
                    if (!AlwaysPromptForCredentials() && !KeepLockOnReconnect())
                    {
                        SendSSOnRcgCredentials();
                    }
                }

                // Unlike Windows credentials, RCG credentials are cleared unconditionally here,
                // regardless of bAcrEnabled or whether they were sent.
                ClearRcgCredentials();
            }

			transitionResult.SetSuccess();
			trace.Exit();
		}

		/// <summary>
		/// Smart-card counterpart of the authenticator handler: acts only when default credentials
		/// are valid and HotCache reports a smart card, and nothing is done for other sessions.
		/// </summary>
		private void RemoteConsoleReconnectLocked_OnSCardAuthenticatorRegistered(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (ValidDefaultCredentials && Singleton<HotCache>.Instance.IsSmartCard)
            {
                bool bAcrEnabled = false;
                bool bAcrConnection = false;
                bool bAcrRequiresReauthentication = false;

                RetrieveAcrDecisionBooleans(out bAcrEnabled, out bAcrConnection, out bAcrRequiresReauthentication);

                // Same ACR gate as the other credential paths: only an ACR connection that
                // requires reauthentication withholds the credentials.
                if ((!bAcrConnection) || (bAcrConnection && !bAcrRequiresReauthentication))
                {
                    if (!AlwaysPromptForCredentials() && !KeepLockOnReconnect())
                    {
                        SendSSOnSCardCredentials();
                    }
                }

                // Determine if we need to keep the credentials or not
                if (!bAcrEnabled)
                {
                    // As on the Windows path, credentials are kept only while ACR is enabled.
                    ClearCredentials();
                }
            }

			transitionResult.SetSuccess();
			trace.Exit();
		}

        /// <summary>
        /// AAD credentials use a stricter gate than the other kinds: they are sent only when this
        /// is not an ACR connection at all. For example, bAcrConnection true with reauthentication
        /// not required still sends Windows or smart-card credentials but withholds AAD ones.
        /// </summary>
        private void RemoteConsoleReconnectLocked_OnAADAuthenticatorRegistered(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (ValidAADCredentials)
            {
                bool bAcrEnabled = false;
                bool bAcrConnection = false;
                bool bAcrRequiresReauthentication = false;

                RetrieveAcrDecisionBooleans(out bAcrEnabled, out bAcrConnection, out bAcrRequiresReauthentication);

                // Regardless of the user actual answer, we send back the ssonflag in case the client requires it
                if (!bAcrConnection && !AlwaysPromptForCredentials() && !KeepLockOnReconnect())
                {
                    SendSSOnAADCredentials();
                }

                // Determine if we need to keep the credentials or not
                if (!bAcrEnabled)
                {
                    // Clearing is independent of sending, so with ACR disabled the AAD credentials
                    // are cleared even when they were withheld.
                    ClearCredentials();
                }
            }

            transitionResult.SetSuccess();
            trace.Exit();
        }

		/// <summary>
		/// Locking only records the locked state; timers and credentials are left as they are.
		/// </summary>
		private void RemoteConsoleReconnectLocked_OnLock(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			SetSessionInLockedStateEvent();
			transitionResult.SetSuccess();
			trace.Exit();
		}

		/// <summary>
		/// On unlock the user-level notification takes SessionId and UserTokenHandle, while the
		/// remote-console notifications to the print and state managers are keyed by UserSid.
		/// </summary>
		private void RemoteConsoleReconnectLocked_OnUnlock(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			trace.AOLogSupport(FunctionTraceLevel.Info, "ICA CONNECTION - Reconnecting session for User with SID {0}", UserSid);
            PrintManager.Instance.NotifyUserUnlock(SessionId, UserTokenHandle);
			PrintManager.Instance.NotifyRemoteConsoleUnlock(UserSid);
			StateManager.Instance.NotifyRemoteConsoleUnlock(UserSid);
			transitionResult.SetSuccess();
			trace.Exit();
		}

		/// <summary>
		/// Expects evt to be an FsmEventRemoteConsoleDisconnect, since its Reason is passed to
		/// CleanupSession. The shell is stopped, the remote console info removed and the protocol
		/// and state set to Net and Disconnected, all before the broker is notified.
		/// </summary>
		private void RemoteConsoleReconnectLocked_OnRemoteConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			FsmEventRemoteConsoleDisconnect fsmEvent = evt as FsmEventRemoteConsoleDisconnect;
		
			RequestStopShell();

			SessionParametersDestroyRemoteConsoleInfo();
			SessionParametersSetProtocol(Ica.Protocol.Net);
			SessionParametersSetSessionState(Ica.Session_State.Disconnected);

			// Copy the Presence values in Temp Key to WinFarm Key before notifying Calibur
			// so that Calibur will be able to pick up new values.
			CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());

			BrokerAgentFacade.Instance.NotifyDisconnect(SessionKey, SessionId);

			// Delete the Temp Key now that Calibur would have picked it with the new Presence values
			DeleteFeatureUsageFlagKeys();

			// Only this disconnect path forwards the event's reason into cleanup; the other
			// handlers call the two-argument overload.
			CleanupSession(WinBaseFsm.EndSessionCaps.All, true, fsmEvent.Reason);
			transitionResult.SetSuccess();
			trace.Exit();
		}

		/// <summary>
		/// Same copy, notify, delete and cleanup sequence as the disconnect handler, but the shell
		/// keeps running and the remote console info and session state are left unchanged.
		/// </summary>
		private void RemoteConsoleReconnectLocked_OnSwitchToRemoteSession(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

			// Copy the Presence values in Temp Key to WinFarm Key before notifying Calibur
			// so that Calibur will be able to pick up new values.
			CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());

			BrokerAgentFacade.Instance.NotifyDisconnect(SessionKey, SessionId);

			// Delete the Temp Key now that Calibur would have picked it with the new Presence values
			DeleteFeatureUsageFlagKeys();

			CleanupSession(WinBaseFsm.EndSessionCaps.All, true);
			transitionResult.SetSuccess();
			trace.Exit();
		}

		/// <summary>
		/// The notice only stops the SAS warning and logs the SID; the actual switch happens in the
		/// accept handler.
		/// </summary>
		private void RemoteConsoleReconnectLocked_OnSwitchToRemoteSessionFusNotice(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			FsmEventSwitchToRemoteSessionFusNotice fsmEvent = evt as FsmEventSwitchToRemoteSessionFusNotice;

			StopSasWarning();
			trace.Log(FunctionTraceLevel.Verbose, "UserSid: {0}", fsmEvent.UserSid);

			transitionResult.SetSuccess();

			trace.Exit();
		}

		/// <summary>
		/// Accepting the switch repeats exactly the steps of
		/// RemoteConsoleReconnectLocked_OnSwitchToRemoteSession.
		/// </summary>
		private void RemoteConsoleReconnectLocked_OnSwitchToRemoteSessionFusAccept(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

			// Copy the Presence values in Temp Key to WinFarm Key before notifying Calibur
			// so that Calibur will be able to pick up new values.
			CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());

			BrokerAgentFacade.Instance.NotifyDisconnect(SessionKey, SessionId);

			// Delete the Temp Key now that Calibur would have picked it with the new Presence values
			DeleteFeatureUsageFlagKeys();

			CleanupSession(WinBaseFsm.EndSessionCaps.All, true);
			transitionResult.SetSuccess();
			trace.Exit();
		}

		/// <summary>
		/// Power suspend only cleans up the session; no broker notification or flag-key handling is
		/// done.
		/// </summary>
		private void RemoteConsoleReconnectLocked_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			CleanupSession(WinBaseFsm.EndSessionCaps.All, true);
			transitionResult.SetSuccess();
			trace.Exit();
		}

		/// <summary>
		/// Shutdown is acknowledged without any cleanup in this state.
		/// </summary>
		private void RemoteConsoleReconnectLocked_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			transitionResult.SetSuccess();
			trace.Exit();
		}

		/// <summary>
		/// Hands the session back to the local console. The broker is notified and the remote
		/// console info destroyed before the flag keys are deleted. After cleanup the WTS session
		/// is disconnected, and the console is then reconnected with the current Username and
		/// Domain.
		/// </summary>
		private void RemoteConsoleReconnectLocked_OnCtrlAltDel(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());

			BrokerAgentFacade.Instance.NotifyDisconnect(SessionKey, SessionId);

			SessionParametersDestroyRemoteConsoleInfo();

			DeleteFeatureUsageFlagKeys();

	        // Named constant for CleanupSession's second argument; other handlers pass the same
	        // true value as a literal.
	        const bool drained = true;

	        CleanupSession(WinBaseFsm.EndSessionCaps.All, drained);

			RequestWtsDisconnectSession(SessionId, true);

			try
			{
				// This event can be process before the last user detach UserToken
				Generic_PostConsoleConnect(Username, Domain, true);
			}
			catch (Exception exception)
			{
				// A failure in the console post-connect is only logged, so the transition still
				// reports success after the session was already disconnected.
				trace.Except(exception);
			}

			transitionResult.SetSuccess();
			trace.Exit();
		}
		
		/// <summary>
		/// Service stop performs only the session cleanup, without notifying the broker.
		/// </summary>
		private void RemoteConsoleReconnectLocked_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

			CleanupSession(WinBaseFsm.EndSessionCaps.All, true);
			transitionResult.SetSuccess();
			trace.Exit();
		}
		
		/// <summary>
		/// The generic handler is responsible for setting transitionResult; nothing is set here.
		/// </summary>
		private void RemoteConsoleReconnectLocked_OnLogoffUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			Generic_OnLogoffUserCmd(evt, transitionResult);
			trace.Exit();
		}

		/// <summary>
		/// Any exception from the generic disconnect handler is logged and turned into a failed
		/// transition instead of propagating.
		/// </summary>
		private void RemoteConsoleReconnectLocked_OnDisconnectUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			try
			{
				Generic_RemoteConsole_OnDisconnectUserCmd(evt, transitionResult);
			}
			catch (Exception exception)
			{
				trace.Except(exception);
				transitionResult.SetFailure();
			}
			trace.Exit();
		}

		/// <summary>
		/// Only when the generic takeover handler reports success is the remote session torn down,
		/// following the Ctrl+Alt+Del sequence except that the flag keys are deleted before the
		/// remote console info is destroyed. An exception in the post-connect step is swallowed,
		/// while one elsewhere marks the transition failed.
		/// </summary>
		private void RemoteConsoleReconnectedLocked_OnRemotePCTakeoverControl(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			try
			{
				Generic_RemoteConsole_OnRemotePCTakeoverControl(evt, transitionResult);

				// Depends on the generic handler having set the result; a failed takeover leaves
				// the session untouched.
				if (transitionResult.IsSuccess)
				{
					CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());
					BrokerAgentFacade.Instance.NotifyDisconnect(SessionKey, SessionId);
					DeleteFeatureUsageFlagKeys();

					SessionParametersDestroyRemoteConsoleInfo();

					CleanupSession(WinBaseFsm.EndSessionCaps.All, true);

					RequestWtsDisconnectSession(SessionId, true);
					try
					{
						// This event can be processed before the last user detach UserToken
						Generic_PostConsoleConnect(Username, Domain, true);
					}
					catch (Exception exception)
					{
						trace.Except(exception);
					}
					
				}
			}
			catch (Exception exception)
			{
				trace.Except(exception);
				transitionResult.SetFailure();
			}
			trace.Exit();
		}

		/// <summary>
		/// Same behaviour as the remote-console-locked variant: the shell is started and nothing
		/// else changes.
		/// </summary>
		private void RemoteConsoleReconnectLocked_OnUserAgentRegistered(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			RequestStartShell();
			transitionResult.SetSuccess();
			trace.Exit();
		}
		
		/// <summary>
		/// Unlike the locked-state handler, credentials may be sent here. With IsRcgSSOn off, valid
		/// RCG credentials are only logged, because ClearRcgCredentials is reached only in the
		/// IsRcgSSOn branch.
		/// </summary>
		private void RemoteConsoleReconnectLocked_OnRcgAuthentication(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool isRcgSSOn = false;

		    // Not enough to check UserInfo. User may have just hit cancel
            using (LockedItem<IcaSession> icaSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                isRcgSSOn = icaSession.Item.ClientConfig.IsRcgSSOn;
            }
		    if (isRcgSSOn)
            {
                if (ValidRcgCredentials)
                {
                    
                    bool bAcrEnabled = false;
                    bool bAcrConnection = false;
                    bool bAcrRequiresReauthentication = false;

                    RetrieveAcrDecisionBooleans(out bAcrEnabled, out bAcrConnection, out bAcrRequiresReauthentication);

                    // Same ACR gate as in the authenticator handler; only an ACR connection that
                    // requires reauthentication withholds the credentials.
                    if ((!bAcrConnection) || (bAcrConnection && !bAcrRequiresReauthentication))
                    {   
                        if (!AlwaysPromptForCredentials() && !KeepLockOnReconnect())
                        {
                            SendSSOnRcgCredentials();
                        }
                    }

                    // Cleared whether or not they were sent, as long as they were valid and
                    // IsRcgSSOn was set.
                    ClearRcgCredentials();
                }
            } 
            else
            {
                if (ValidRcgCredentials)
                {
                    trace.Log(FunctionTraceLevel.Normal, "RCG Credentials are valid but IsRcgSSOn is false => do not send RCG Credentials");
                }
            }
			
			transitionResult.SetSuccess();
			trace.Exit();
		}

		/// <summary>
		/// Entering this state starts the disconnect timer under the RemotePC policy and disables
		/// SAS filtering when the keyboard is remote; the leave handler reverses both.
		/// </summary>
		private void consoleLocked_EntryHandler(FsmEvent evt, FsmState previousState)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			StartDisconnectedTimer(DisconnectTimerPolicy.RemotePC);
			Singleton<KVMControl>.Instance.DisableSasFilteringIfKeyboardRemote();
			trace.Exit();
		}
		/// <summary>
		/// Stops _remotePCdisconnectedTimer, the field paired with the RemotePC policy used at
		/// entry, and restores SAS filtering.
		/// </summary>
		private void consoleLocked_LeaveHandler(FsmEvent evt, FsmState nextState)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			StopDisconnectedTimer(_remotePCdisconnectedTimer);
			Singleton<KVMControl>.Instance.EnableSasFilteringIfKeyboardRemote();
			trace.Exit();
		}

		/// <summary>
		/// Entering this state first requests a workstation lock (argument false) and then triggers
		/// logoff of the session.
		/// </summary>
		private void RemoteConsoleDisconnectedLoggedOut_EntryHandler(FsmEvent evt, FsmState previousState)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			RequestLockWorkstation(false);
			TriggerSessionLogoff();
			trace.Exit();
		}
		/// <summary>
		/// Leaving sends the broker a terminate with reason CONNECTION_FAILURE, then destroys
		/// session parameters with the key last and the FSM after that, the same order as the
		/// logoff handler.
		/// </summary>
		private void RemoteConsoleDisconnectedLoggedOut_LeaveHandler(FsmEvent evt, FsmState previousState)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			BrokerAgentFacade.Instance.NotifyTerminate(SessionKey, SessionId, StackControlCallback.SESSION_EVENT_REASON.SESSION_EVENT_REASON_CONNECTION_FAILURE);
			// Destroy the IcaSessionParameters
			SessionParametersDestroyAllExceptSessionKey();
			// Destroy the SessionKey last!
			SessionParametersDestroySessionKey();
			// Destroy the session
			Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);
			trace.Exit();
		}

		/// <summary>
		/// Expects an FsmEventPreLogon. Its SID becomes UserSid before access to the user agent,
		/// FUS choice dialog and ICA interface channels is granted, and the later logoff handlers
		/// revoke access for that stored SID.
		/// </summary>
		private void RemoteConsoleDisconnectedLoggedOut_OnPreLogon(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			FsmEventPreLogon fsmEvent = (evt as FsmEventPreLogon);
			trace.Log(FunctionTraceLevel.Info, "UserSid: {0}", fsmEvent.UserSid);
			UserSid = fsmEvent.UserSid;

			// Grant access rights to communication channel so that user agent can connect
			// Remember the granted user rights are also used in Reconnect-Locked state to grant VC access to the authenticator
			AddUserAccessRightsToCommunicationChannelUserAgent(UserSid);
			AddUserAccessRightsToCommunicationChannelFusChoiceDialog(UserSid);
			AddUserAccessRightsToCommunicationChannelIcaIface(UserSid);

			transitionResult.SetSuccess();
			trace.Exit();
		}

		/// <summary>
		/// Logon stores Username and Domain from the FsmEventLogon and then builds the session
		/// parameters. The session key is set before the protocol (Local), state (Connecting),
		/// user, console and logon-time parameters and before the broker calls that take
		/// SessionKey.
		/// </summary>
		private void RemoteConsoleDisconnectedLoggedOut_OnLogon(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			FsmEventLogon fsmEvent = (evt as FsmEventLogon);
			trace.Log(FunctionTraceLevel.Detail, "Username: {0} Domain: {1}", fsmEvent.Username, fsmEvent.Domain);
			Username = fsmEvent.Username;
			Domain = fsmEvent.Domain;

			InitializeUserTokenHandle();
			// If any step in this block throws, the remaining steps (including the broker logon
			// notifications) are skipped, and the exception is only logged.
			try
			{
				SetUsernameDomainInConfigurationManager(Username, Domain);
				PrintManager.Instance.NotifyConsoleLogon(UserSid);
				PrintManager.Instance.NotifyUserLogon(SessionId, UserTokenHandle);
				StateManager.Instance.NotifyConsoleLogon(UserSid);

				// Create and Initialize the session parameters
				SessionParametersSetSessionKey();
				SessionParametersSetProtocol(Ica.Protocol.Local);
				SessionParametersSetSessionState(Ica.Session_State.Connecting);
				// Get the information about the user from system and setting it in icamanaged data.pdb and update registry
				SessionParametersSetUserInfo();
				// Set the console parameters
				SessionParametersSetConsoleInfo();
				SessionParametersSetUserLogonTime();
				BrokerAgentFacade.Instance.NotifyLogon(SessionKey, SessionId);
				BrokerAgentFacade.Instance.NotifyLogonComplete(SessionKey, SessionId);
			}
			catch (Exception exception)
			{
				trace.Except(exception);
			}

			// The workstation lock is requested even when parameter setup failed, and the
			// transition always succeeds.
			RequestLockWorkstation(false);

			transitionResult.SetSuccess();
			trace.Exit();
		}

		/// <summary>
		/// Same pre-logoff steps as in the reconnect-locked state: print manager notified with the
		/// user token, logoff recorded with Euem.
		/// </summary>
		private void RemoteConsoleDisconnectedLoggedOut_OnPreLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			PrintManager.Instance.NotifyUserLogoff(SessionId, UserTokenHandle);
			Singleton<Euem>.Instance.RecordLogOff(SessionId);
			transitionResult.SetSuccess();
			trace.Exit();
		}

		/// <summary>
		/// Managers are always notified, but channel rights are revoked only when UserSid is not
		/// String.Empty, so a logoff without a preceding PreLogon skips the removals.
		/// </summary>
		private void RemoteConsoleDisconnectedLoggedOut_OnLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			PrintManager.Instance.NotifyRemoteConsoleLogoff(UserSid);
			StateManager.Instance.NotifyRemoteConsoleLogoff(UserSid);

			if(UserSid != String.Empty)
			{
				RemoveUserAccessRightsFromCommunicationChannelUserAgent(UserSid);
				RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(UserSid);
				RemoveUserAccessRightsFromCommunicationChannelIcaIface(UserSid);
			}
			
			transitionResult.SetSuccess();
			trace.Exit();
		}

		/// <summary>
		/// Returns the machine to local use: display switched to local, KVM session ended and HID
		/// digitizer devices re-enabled. FUS accept, power suspend, shutdown, Ctrl+Alt+Del and
		/// service stop repeat these same three calls.
		/// </summary>
		private void RemoteConsoleDisconnectedLoggedOut_OnSwitchToRemoteSession(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			DisplayManager.SwitchDisplayToLocal(true);
			Singleton<KVMControl>.Instance.SessionEnd();
			EnableDisableHIDDigitizerInputDevices(true);
			transitionResult.SetSuccess();
			trace.Exit();
		}

		/// <summary>
		/// The notice only logs the SID; the switch itself is handled by the accept handler.
		/// </summary>
		private void RemoteConsoleDisconnectedLoggedOut_OnSwitchToRemoteSessionFusNotice(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			FsmEventSwitchToRemoteSessionFusNotice fsmEvent = evt as FsmEventSwitchToRemoteSessionFusNotice;
			trace.Log(FunctionTraceLevel.Verbose, "UserSid: {0}", fsmEvent.UserSid);
			transitionResult.SetSuccess();
			trace.Exit();
		}

		private void RemoteConsoleDisconnectedLoggedOut_OnSwitchToRemoteSessionFusAccept(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			DisplayManager.SwitchDisplayToLocal(true);
			Singleton<KVMControl>.Instance.SessionEnd();
			EnableDisableHIDDigitizerInputDevices(true);
			transitionResult.SetSuccess();
			trace.Exit();
		}

		private void RemoteConsoleDisconnectedLoggedOut_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			DisplayManager.SwitchDisplayToLocal(true);
			Singleton<KVMControl>.Instance.SessionEnd();
			EnableDisableHIDDigitizerInputDevices(true);
			transitionResult.SetSuccess();
			trace.Exit();
		}
		private void RemoteConsoleDisconnectedLoggedOut_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			DisplayManager.SwitchDisplayToLocal(true);
			Singleton<KVMControl>.Instance.SessionEnd();
			EnableDisableHIDDigitizerInputDevices(true);
			transitionResult.SetSuccess();
			trace.Exit();
		}
		private void RemoteConsoleDisconnectedLoggedOut_OnCtrlAltDel(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			DisplayManager.SwitchDisplayToLocal(true);
			Singleton<KVMControl>.Instance.SessionEnd();
			EnableDisableHIDDigitizerInputDevices(true);
			transitionResult.SetSuccess();
			trace.Exit();
		}
		
		private void RemoteConsoleDisconnectedLoggedOut_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			DisplayManager.SwitchDisplayToLocal(true);
			Singleton<KVMControl>.Instance.SessionEnd();
			EnableDisableHIDDigitizerInputDevices(true);
			transitionResult.SetSuccess();
			trace.Exit();
		}
		
		/// <summary>
		/// A console disconnect needs no action in this state and simply succeeds.
		/// </summary>
		private void RemoteConsoleDisconnectedLoggedOut_OnConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			transitionResult.SetSuccess();
			trace.Exit();
		}

		/// <summary>
		/// Uses the Session policy for the disconnect timer, unlike consoleLocked, which uses
		/// RemotePC; SAS filtering is disabled as in that state.
		/// </summary>
		private void RemoteConsoleDisconnectedLocked_EntryHandler(FsmEvent evt, FsmState previousState)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			StartDisconnectedTimer(DisconnectTimerPolicy.Session);
			Singleton<KVMControl>.Instance.DisableSasFilteringIfKeyboardRemote();
			
			trace.Exit();
		}
		/// <summary>
		/// Stops _disconnectedTimer rather than _remotePCdisconnectedTimer, matching the different
		/// policy chosen at entry, and re-enables SAS filtering.
		/// </summary>
		private void RemoteConsoleDisconnectedLocked_LeaveHandler(FsmEvent evt, FsmState nextState)
		{
			FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
			StopDisconnectedTimer(_disconnectedTimer);
			Singleton<KVMControl>.Instance.EnableSasFilteringIfKeyboardRemote();
			trace.Exit();
		}
	}
}
