using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using Obrotro.Diagnostics;
using Obrotro.ICA;
using Obrotro.Portica.Base;
using Obrotro.Portica.ICA;
using Obrotro.Portica.Interop;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using Obrotro.Ica;

namespace Obrotro.Portica
{
    partial class Win7MainFsm : WinBaseFsm
    {
        private void RemoteConsoleLoggedOut_OnPreLogon(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Authentication ends when pre-logon arrives, so its timer is closed here, and the
            // logon script and profile loading timers start at the same point;
            // RemoteConsoleLoggedOut_OnLogon closes the latter two.
            _euemData.CredentialAuthentication.DurationEnd();
            Singleton<Euem>.Instance.RecordCredentialAuthenticationDuration(SessionId, _euemData.CredentialAuthentication.Duration.ToString() );

            _euemData.LogonScript.DurationStart();
            Singleton<Euem>.Instance.RecordLoginScriptExecutionDurationStart(SessionId, _euemData.LogonScript.Start.ToString());

            _euemData.ProfileLoading.DurationStart();

            FsmEventPreLogon preLogonEvt = evt as FsmEventPreLogon;
            functionTrace.Log(FunctionTraceLevel.Info, @"UserSid: {0}", preLogonEvt.UserSid);
            functionTrace.AOLogSupport(FunctionTraceLevel.Info, @"ICA CONNECTION - User has authenticated. UserSid: {0}", preLogonEvt.UserSid);

            // UserSid must be set before the access-right grants and the session lookups below,
            // all of which key on it.
            UserSid = preLogonEvt.UserSid;

            // Add support for COMMUNICATION_CHANNEL_SERVICE_TYPE that are subscribed by Portica.exe
            AddUserAccessRightsToCommunicationChannelUserAgent(UserSid);
            AddUserAccessRightsToCommunicationChannelFusChoiceDialog(UserSid);
            AddUserAccessRightsToCommunicationChannelIcaIface(UserSid);

            WinBaseFsm remoteSessionFsm = null;
            // When the same user already owns a remote session FSM, that FSM takes over: it is
            // given channel access and this FSM's reconnect, encryption, license and brokered-SID
            // values before the switch event is posted.
            if (Singleton<SessionManager>.Instance.LookupRemoteSessionFsmForUser(UserSid, out remoteSessionFsm))
            {
                remoteSessionFsm.AddUserAccessRightsToCommunicationChannelUserAgent(UserSid);
                remoteSessionFsm.AddUserAccessRightsToCommunicationChannelFusChoiceDialog(UserSid);
                remoteSessionFsm.AddUserAccessRightsToCommunicationChannelIcaIface(UserSid);

                remoteSessionFsm.TransferLastIsReconnectFromOtherFsm(this);
                remoteSessionFsm.TransferLastEncryptionLevelFromOtherFsm(this);
                remoteSessionFsm.TransferLastLicenseResultFromOtherFsm(this);
                remoteSessionFsm.TransferLastBrokeredUserSid(this);

                //destroy data model objects for session parameters (except SessionKey)
                SessionParametersDestroyAllExceptSessionKey();
                SessionParametersDestroySessionKey();

                // Credentials are handed to the other FSM before the switch so they are not
                // cleared along with this FSM.
                GiveOwnershipOfCredentials();

                FsmWaitableEvent evtSwitchToRemoteConsole = new FsmWaitableEvent(EventIds.SwitchToRemoteConsole);
                remoteSessionFsm.PostQueuedEvent(evtSwitchToRemoteConsole);
                // The wait blocks until the target FSM has handled the switch, so this FSM is
                // destroyed only after the handover has finished.
                evtSwitchToRemoteConsole.ProcessIndicator.WaitOne();

                //cleanup list in session manager
                Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);
            }

            // A remote session logged on by a different user cannot be taken over; it is only told
            // about the switch, so its own FSM can offer the choice dialog.
            if (Singleton<SessionManager>.Instance.LookupLoggedOnRemoteSessionFsmForAnotherUser(UserSid, out remoteSessionFsm))
            {
                functionTrace.Log(@"Found FSM for remote session with different user => send SwitchToRemoteConsoleFusNotice to remote session FSM with UserSid: {0}", remoteSessionFsm.UserSid);
                FsmEventSwitchToRemoteConsoleFusNotice evtSwitchToRemoteConsoleFusNotice = new FsmEventSwitchToRemoteConsoleFusNotice(SessionId, UserSid);
                remoteSessionFsm.PostQueuedEvent(evtSwitchToRemoteConsoleFusNotice);
                evtSwitchToRemoteConsoleFusNotice.ProcessIndicator.WaitOne();
            }
            else
            {
                WinBaseFsm console = null;
                //check if Console session is disconnected by still exist in memory
                if (Singleton<SessionManager>.Instance.LookupConsoleDisconnectedSessionFsmForUser(UserSid,
                        out console))
                {
                    console.AddUserAccessRightsToCommunicationChannelUserAgent(UserSid);
                    console.AddUserAccessRightsToCommunicationChannelFusChoiceDialog(UserSid);
                    console.AddUserAccessRightsToCommunicationChannelIcaIface(UserSid);

                    console.TransferLastIsReconnectFromOtherFsm(this);
                    console.TransferLastEncryptionLevelFromOtherFsm(this);
                    console.TransferLastLicenseResultFromOtherFsm(this);
                    console.TransferLastBrokeredUserSid(this);

                    //destroy data model objects for session parameters except session key and state
                    SessionParametersDestroyAllExceptSessionKey();
                    SessionParametersDestroySessionKey();

                    FsmWaitableEvent evtSwitchToRemoteConsole = new FsmWaitableEvent(EventIds.SwitchToRemoteConsole);
                    console.PostQueuedEvent(evtSwitchToRemoteConsole);
                    evtSwitchToRemoteConsole.ProcessIndicator.WaitOne();

                    Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);
                }
            }

            transitionResult.SetSuccess();

            functionTrace.Exit();
        }

        private void RemoteConsoleLoggedOut_OnLogon(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            _euemData.ProfileLoading.DurationEnd();
            Singleton<Euem>.Instance.RecordProfileLoadingDuration(SessionId, _euemData.ProfileLoading.Duration.ToString() );

            _euemData.LogonScript.DurationEnd();
            Singleton<Euem>.Instance.RecordLogonScriptDurationEnd(SessionId, _euemData.LogonScript.End.ToString());

            FsmEventLogon logonEvt = evt as FsmEventLogon;
            functionTrace.Log(FunctionTraceLevel.Verbose, @"Username: {0} Domain: {1}", logonEvt.Username, logonEvt.Domain);
            functionTrace.AOLogSupport(FunctionTraceLevel.Info, @"ICA CONNECTION - User {0}\{1} attempting to log on.", logonEvt.Domain, logonEvt.Username);

            Username = logonEvt.Username;
            Domain = logonEvt.Domain;

            // The token handle is initialised after Username and Domain are set and before the
            // connect flow and print manager notification that use it.
            InitializeUserTokenHandle();

            // Connection flows not specific to Console or Remote
            try
            {
                Generic_PostRemoteConsoleConnect(logonEvt.Username, logonEvt.Domain, false /* wtsSessionWillStay */, false /* isSingleSessionMode */);

                functionTrace.AOLogSupport(FunctionTraceLevel.Info, @"ICA CONNECTION - User {0}\{1} has successfully logged on.", logonEvt.Domain, logonEvt.Username);
            }
            catch (Exception ex)
            {
                functionTrace.AOLogSupport(FunctionTraceLevel.Error, @"ICA CONNECTION - Could not complete connection. Fatal error details: {0}.", ex.Message);
                functionTrace.Except(ex);
                // NOTE: The FSM is left in a suspect state, but there's no way to drop the connection from here.
                TriggerSessionLogoff();
            }

            // The print manager is notified even when the connect flow failed and logoff has been
            // requested.
            Singleton<PrintManager>.Instance.NotifyUserLogon(SessionId, UserTokenHandle);

            transitionResult.SetSuccess();

            functionTrace.Exit();
        }

        private void RemoteConsoleLoggedOut_OnLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            //finalize CPUUSAGE process key
            if (!String.IsNullOrEmpty(_lastBrokeredUserSid))
            {
                Singleton<BrokerAgentFacade>.Instance.NotifyPreLogoff(SessionKey, SessionId);
                // When delayed logoff notification is enabled, the logoff notice, feature-usage
                // key handling and FSM destruction are left out here; only pre-logoff is sent.
                if (!PorticaService.IsDelayLogoffNotificationEnabled)
                {
                    // Feature-usage keys are copied under the session key before the broker is
                    // told of the logoff, and deleted only afterwards, so the broker can still
                    // read them.
                    CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());
                    Singleton<BrokerAgentFacade>.Instance.NotifyLogoff(SessionKey, SessionId);
                    DeleteFeatureUsageFlagKeys();
                }
            }

            // Logoff cleanup skips the workstation lock, since the session is ending rather than
            // staying behind.
            CleanupSession(WinBaseFsm.EndSessionCaps.AllWithoutLockWorkstation, true);

            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                //destroy data model objects for session parameters except session key and state
                SessionParametersDestroyAllExceptSessionKey();
                SessionParametersDestroySessionKey();

                Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);
            }

            // UserSid stays empty when no pre-logon was seen, and there are then no channel rights
            // to remove.
            if (UserSid != String.Empty)
            {
                RemoveUserAccessRightsFromCommunicationChannelUserAgent(UserSid);
                RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(UserSid);
                RemoveUserAccessRightsFromCommunicationChannelIcaIface(UserSid);
            }
            transitionResult.SetSuccess();

            functionTrace.Exit();
        }

        private void RemoteConsoleLoggedOut_OnRemoteConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            FsmEventRemoteConsoleDisconnect remoteConsoleDisconnectEvt = evt as FsmEventRemoteConsoleDisconnect;

            //Special case - connection aborted, but the VDA may not be fully logged on yet...
            //...Need to stop the Shell in this case.
            if (Singleton<CommunicationChannelsFacade>.Instance.UserAgentIsRegistered(SessionId))
                RequestStopShell();

            // Only the stack manager is stopped and the workstation locked, because on a remote
            // disconnect the console session itself stays behind.
            WinBaseFsm.EndSessionCaps caps = WinBaseFsm.EndSessionCaps.StopStackMgr | WinBaseFsm.EndSessionCaps.IssueLockWorkstation;
            CleanupSession(caps, true, remoteConsoleDisconnectEvt.Reason);

            transitionResult.SetSuccess();

            functionTrace.Exit();
        }

        private void RemoteConsoleLoggedOut_OnConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            //Special case - connection aborted, but the VDA may not be fully logged on yet...
            //...Need to stop the Shell in this case.
            if (Singleton<CommunicationChannelsFacade>.Instance.UserAgentIsRegistered(SessionId))
                RequestStopShell();

            bool shutdownFlag = false;
            // With RemotePC enabled, a console disconnect is treated like a client disconnect, so
            // cleanup runs with the shutdown flag set; otherwise the flag stays false.
            if (RemotePc.IsEnabled)
            {
                // Console Disconnect should be handled as a client-disconnect event for VDCDL/PoolingManagement 
                // scenarios.
                shutdownFlag = true;
            }
            CleanupSession(WinBaseFsm.EndSessionCaps.All, shutdownFlag);

            transitionResult.SetSuccess();

            functionTrace.Exit();
        }

        private void RemoteConsoleLoggedOut_OnAutoLogonTimeoutCmd(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            WTS_CONNECTSTATE_CLASS connectState = WTS_CONNECTSTATE_CLASS.WTSConnected;
            // If the query fails, connectState keeps its initial WTSConnected value, which is not
            // WTSActive, so a failed query is treated as a dead session and leads to cleanup
            // rather than recovery.
            if (!Wtsapi32.WTSQuerySessionConnectState(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint)SessionId, out connectState))
            {
                int lastError = Marshal.GetLastWin32Error();
                functionTrace.Log(FunctionTraceLevel.Warning, "Wtsapi32.WTSQuerySessionConnectState: failed with last error: {0}", lastError);
            }

            //if session not alive (not in state Active), go to ShellLaunchTimedout state which will do a session logout
            if (connectState != WTS_CONNECTSTATE_CLASS.WTSActive)
            {
                //Special case - connection aborted, but the VDA may not be fully logged on yet...
                //...Need to stop the Shell in this case.
                if (Singleton<CommunicationChannelsFacade>.Instance.UserAgentIsRegistered(SessionId))
                    RequestStopShell();

                WinBaseFsm.EndSessionCaps caps = WinBaseFsm.EndSessionCaps.StopStackMgr | WinBaseFsm.EndSessionCaps.IssueLockWorkstation;
                CleanupSession(caps, true);

                transitionResult.SetSuccess();
            }
            //if session alive (in state Active), attempt to recover from timeout since Logon already completed
            else
            {
                functionTrace.Log(FunctionTraceLevel.Notice, "Found already logged on session (session is Active from WTSQuerySessionInformation with WTSConnectState) => attempt to recover with transition to RemoteConsoleLoggedOn");

                //simulate OnLogon normally called from WTS_EVENT_LOGON - this takes the FSM to next state RemoteConsoleLoggedOn
                _euemData.ProfileLoading.DurationEnd();
                Singleton<Euem>.Instance.RecordProfileLoadingDuration(SessionId, _euemData.ProfileLoading.Duration.ToString() );

                _euemData.LogonScript.DurationEnd();
                Singleton<Euem>.Instance.RecordLogonScriptDurationEnd(SessionId, _euemData.LogonScript.End.ToString());

                string username = String.Empty;
                string domain = String.Empty;

                // The user name and domain come from the WTS API here because there is no logon
                // event to carry them; a failed query leaves a placeholder so later steps always
                // receive a non-empty string.
                if (!Wtsapi32.WTSQuerySessionUsername(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint)SessionId, out username))
                {
                    username = "??unknown??";
                }
                if (!Wtsapi32.WTSQuerySessionDomain(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint)SessionId, out domain))
                {
                    domain = "??unknown??";
                }

                functionTrace.Log(FunctionTraceLevel.Verbose, "Retrieved from WTS API Username: {0} Domain: {1}", username, domain);
                Username = username;
                Domain = domain;

                // The token handle must exist before Generic_PostRemoteConsoleConnect and before
                // the print manager is notified, both of which use it.
                InitializeUserTokenHandle();

                // Connection flows not specific to Console or Remote
                try
                {
                    Generic_PostRemoteConsoleConnect(Username, Domain, false /* wtsSessionWillStay */, false /* isSingleSessionMode */);
                }
                catch (Exception ex)
                {
                    functionTrace.Except(ex);
                    // NOTE: The FSM is left in a suspect state, but there's no way to drop the connection from here.
                    TriggerSessionLogoff();
                }

                Singleton<PrintManager>.Instance.NotifyUserLogon(SessionId, UserTokenHandle);

                // The transition is reported as a failure on purpose: the logon alarm that raised
                // this event cannot be restarted once cancelled, so the FSM must land in an error
                // state where no further event transitions are accepted, even though the session
                // itself has just been brought to a logged-on condition.
                transitionResult.SetFailureGoingToErrorState(); //NOTE: Even though it is NOT passible to transition to ShellLaunchTimedout, must still transition to an error state so that no other event transitions can occur (once Logon alarm is cancelled, it cannot be restarted)
            }

            functionTrace.Exit();
        }

        private void RemoteConsoleLoggedOut_OnRemotePCTakeoverControl(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                // Cleanup and the forced WTS disconnect run only when the shared takeover handling
                // reports success; any exception turns the transition into a failure.
                Generic_RemoteConsole_OnRemotePCTakeoverControl(evt, transitionResult);
                if (transitionResult.IsSuccess)
                {
                    CleanupSession(EndSessionCaps.All, true);
                    RequestWtsDisconnectSession(SessionId, true);
                }
            }
            catch (Exception ex)
            {
                functionTrace.Except(ex);
                transitionResult.SetFailure();
            }
            functionTrace.Exit();
        }

        private void RemoteConsoleLoggedOut_OnAuthenticatorRegistered(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // The RCG flag is read under the IcaSession lock and copied out so the lock is
            // released before any credentials are sent.
            bool rcgIsOn = false;
            using (LockedItem<IcaSession> lockedItem = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                rcgIsOn = lockedItem.Item.ClientConfig.IsRcgSSOn;

            //By default do not keep credentials
            bool bAcrEnabled = false;
            //By default ask for credentials
            bool bAcrConnection = true;
            bool bAcrRequiresReauthentication = true;
            RetrieveAcrDecisionBooleans(out bAcrEnabled, out bAcrConnection, out bAcrRequiresReauthentication);

            // Non-smart-card credentials are handled here; smart-card credentials are handled in
            // RemoteConsoleLoggedOut_OnSCardAuthenticatorRegistered.
            if (ValidDefaultCredentials || ValidOtherCredentials)
            {
                if (!Singleton<HotCache>.Instance.IsSmartCard)
                {
                    //There is no case where we will not send SSOn credentials
                    //If AlwaysPrompt is set for First SignOn (but not for subsequents) and a previous LOGON has already occurred, we need to clear the caps, otherwise we send it
                    //If AlwaysPrompt is set (but not for subsequents) and a previous LOGON has already occurred, we need to clear the caps, otherwise we send it
                    //If AlwaysPrompt is not even set and KeepLockReconnect is OFF, we need to send SSON
                    if (!bAcrConnection || (bAcrConnection && !bAcrRequiresReauthentication))
                    {
                        if (!AlwaysPromptForCredentials() && !KeepLockOnReconnect())
                        {
                            SendSSOnCredentials();
                        }
                    }
                    // Credentials are kept only when the ACR decision asks for it; otherwise they
                    // are cleared whether or not they were sent.
                    if (!bAcrEnabled)
                    {
                        ClearCredentials();
                    }
                }
            }
            if (rcgIsOn && ValidRcgCredentials)
            {
                //There is no case where we will not send SSOn Rcg credentials
                //If AlwaysPrompt is set for First SignOn (but not for subsequents) and a previous LOGON has already occurred, we need to clear the caps, otherwise we send it
                //If AlwaysPrompt is set (but not for subsequents) and a previous LOGON has already occurred, we need to clear the caps, otherwise we send it
                //If AlwaysPrompt is not even set and KeepLockReconnect is OFF, we need to send SSON
                if (!bAcrConnection || (bAcrConnection && !bAcrRequiresReauthentication))
                {
                    if (!AlwaysPromptForCredentials() && !KeepLockOnReconnect())
                    {
                        SendSSOnRcgCredentials();
                    }
                }

                // RCG credentials are always cleared after this check, regardless of the ACR keep
                // decision.
                ClearRcgCredentials();
            }

            transitionResult.SetSuccess();

            functionTrace.Exit();
        }

        private void RemoteConsoleLoggedOut_OnSCardAuthenticatorRegistered(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            if (ValidDefaultCredentials && Singleton<HotCache>.Instance.IsSmartCard)
            {
                //By default do not keep credentials
                bool bAcrEnabled = false;
                //By default ask for credentials
                bool bAcrConnection = true;
                bool bAcrRequiresReauthentication = true;
                RetrieveAcrDecisionBooleans(out bAcrEnabled, out bAcrConnection, out bAcrRequiresReauthentication);

                //There is no case where we will not send SSOn credentials
                //If AlwaysPrompt is set for First SignOn (but not for subsequents) and a previous LOGON has already occurred, we need to clear the caps, otherwise we send it
                //If AlwaysPrompt is set (but not for subsequents) and a previous LOGON has already occurred, we need to clear the caps, otherwise we send it
                //If AlwaysPrompt is not even set and KeepLockReconnect is OFF, we need to send SSON
                if (!bAcrConnection || (bAcrConnection && !bAcrRequiresReauthentication))
                {
                    if (!AlwaysPromptForCredentials() && !KeepLockOnReconnect())
                    {
                        SendSSOnSCardCredentials();
                    }
                }
                if (!bAcrEnabled)
                {
                    ClearCredentials();
                }
            }

            transitionResult.SetSuccess();

            functionTrace.Exit();
        }

        private void RemoteConsoleLoggedOut_OnAADAuthenticatorRegistered(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            if (ValidAADCredentials)
            {
                //By default do not keep credentials
                bool bAcrEnabled = false;
                //By default ask for credentials
                bool bAcrConnection = true;
                bool bAcrRequiresReauthentication = true;
                RetrieveAcrDecisionBooleans(out bAcrEnabled, out bAcrConnection, out bAcrRequiresReauthentication);

                //If AlwaysPrompt is not set and KeepLockReconnect is OFF, we need to send SSON
                if (!bAcrConnection)
                {
                    if (!AlwaysPromptForCredentials() && !KeepLockOnReconnect())
                    {
                        SendSSOnAADCredentials();
                    }
                }

                if (!bAcrEnabled)
                {
                    ClearCredentials();
                }
            }

            transitionResult.SetSuccess();

            functionTrace.Exit();
        }

        private void RemoteConsoleLoggedOut_OnSwitchToRemoteSession(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            WinBaseFsm.EndSessionCaps caps = WinBaseFsm.EndSessionCaps.All;
            CleanupSession(caps, true);

            transitionResult.SetSuccess();

            functionTrace.Exit();
        }

        private void RemoteConsoleLoggedOut_OnSwitchToRemoteSessionFusNotice(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            FsmEventSwitchToRemoteSessionFusNotice switchToRemoteSessionFusNoticeEvt = evt as FsmEventSwitchToRemoteSessionFusNotice;

            // stop SAS warning dialog if user has any
            StopSasWarning();

            functionTrace.Log(FunctionTraceLevel.Notice, "UserSid: {0}", switchToRemoteSessionFusNoticeEvt.UserSid);
            transitionResult.SetSuccess();

            functionTrace.Exit();
        }

        private void RemoteConsoleLoggedOut_OnSwitchToRemoteSessionFusAccept(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            WinBaseFsm.EndSessionCaps caps = WinBaseFsm.EndSessionCaps.All;
            CleanupSession(caps, true);

            transitionResult.SetSuccess();

            functionTrace.Exit();
        }

        private void RemoteConsoleLoggedOut_OnSwitchToRemoteConsoleFusNotice(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            FsmEventSwitchToRemoteConsoleFusNotice switchToRemoteConsoleFusNoticeEvt = evt as FsmEventSwitchToRemoteConsoleFusNotice;

            functionTrace.Log(FunctionTraceLevel.Notice, "UserSid: {0}", switchToRemoteConsoleFusNoticeEvt.UserSid);
            transitionResult.SetSuccess();

            functionTrace.Exit();
        }

        private void RemoteConsoleLoggedOut_OnSwitchToRemoteConsoleFusAccept(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            WinBaseFsm console = null;
            if (Singleton<SessionManager>.Instance.LookupConsoleDisconnectedSessionFsmForUser(UserSid, out console))
            {
                console.AddUserAccessRightsToCommunicationChannelUserAgent(UserSid);
                console.AddUserAccessRightsToCommunicationChannelFusChoiceDialog(UserSid);
                console.AddUserAccessRightsToCommunicationChannelIcaIface(UserSid);

                console.TransferLastIsReconnectFromOtherFsm(this);
                console.TransferLastEncryptionLevelFromOtherFsm(this);
                console.TransferLastLicenseResultFromOtherFsm(this);
                console.TransferLastBrokeredUserSid(this);

                //destroy data model objects for session parameters (except SessionKey)
                SessionParametersDestroyAllExceptSessionKey();
                SessionParametersDestroySessionKey();

                FsmWaitableEvent evtSwitchToRemoteConsole = new FsmWaitableEvent(EventIds.SwitchToRemoteConsole);
                console.PostQueuedEvent(evtSwitchToRemoteConsole);
                evtSwitchToRemoteConsole.ProcessIndicator.WaitOne();

                //cleanup list in session manager
                Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);
            }

            transitionResult.SetSuccess();

            functionTrace.Exit();
        }

        private void RemoteConsoleLoggedOut_OnUserAgentRegistered(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            functionTrace.Exit();
        }

        private void RemoteConsoleLoggedOut_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            CleanupSession(WinBaseFsm.EndSessionCaps.All, true);

            transitionResult.SetSuccess();

            functionTrace.Exit();
        }

        private void RemoteConsoleLoggedOut_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            CleanupSession(WinBaseFsm.EndSessionCaps.All, true);

            transitionResult.SetSuccess();

            functionTrace.Exit();
        }

        private void RemoteConsoleLoggedOut_OnCtrlAltDel(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            CleanupSession(WinBaseFsm.EndSessionCaps.All, true);
            RequestWtsDisconnectSession(SessionId, true);

            transitionResult.SetSuccess();

            functionTrace.Exit();
        }

        private void RemoteConsoleLoggedOut_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            CleanupSession(WinBaseFsm.EndSessionCaps.All, true);
            transitionResult.SetSuccess();

            functionTrace.Exit();
        }

        private void RemoteConsoleLoggedOut_OnRcgAuthentication(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool rcgIsOn = false;
            using (LockedItem<IcaSession> lockedItem = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                rcgIsOn = lockedItem.Item.ClientConfig.IsRcgSSOn;

            if (rcgIsOn && ValidRcgCredentials)
            {
                //By default do not keep credentials
                bool bAcrEnabled = false;
                //By default ask for credentials
                bool bAcrConnection = true;
                bool bAcrRequiresReauthentication = true;
                RetrieveAcrDecisionBooleans(out bAcrEnabled, out bAcrConnection, out bAcrRequiresReauthentication);

                //There is no case where we will not send SSOn Rcg credentials
                //If AlwaysPrompt is set for First SignOn (but not for subsequents) and a previous LOGON has already occurred, we need to clear the caps, otherwise we send it
                //If AlwaysPrompt is set (but not for subsequents) and a previous LOGON has already occurred, we need to clear the caps, otherwise we send it
                //If AlwaysPrompt is not even set and KeepLockReconnect is OFF, we need to send SSON
                if (!bAcrConnection || (bAcrConnection && !bAcrRequiresReauthentication))
                {
                    if (!AlwaysPromptForCredentials() && !KeepLockOnReconnect())
                    {
                        SendSSOnRcgCredentials();
                    }
                }

                ClearRcgCredentials();
            }
            else if (!rcgIsOn && ValidRcgCredentials)
            {
                functionTrace.Log(FunctionTraceLevel.Warning, "RCG Credentials are valid but IsRcgSSOn is false => do not send RCG Credentials");
            }

            transitionResult.SetSuccess();

            functionTrace.Exit();
        }

        
        //
        // Handlers for UserLoggedOn
        //
        private void RemoteConsoleLoggedOn_OnPreLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            Singleton<PrintManager>.Instance.NotifyUserLogoff(SessionId, UserTokenHandle);

            Singleton<Euem>.Instance.RecordLogOff(SessionId);
            transitionResult.SetSuccess();

            functionTrace.Exit();
        }

        private void RemoteConsoleLoggedOn_OnLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            functionTrace.AOLogSupport(FunctionTraceLevel.Info, "ICA CONNECTION - Logging Off session {0} for user with SID {1}", SessionId, UserSid);

            // The session is marked as being in pre-logoff before the broker and cleanup steps
            // run, so it is reported as leaving.
            SessionParametersSetSessionInPreLogoff(true);

            //finalize CPUUSAGE process key
            Singleton<BrokerAgentFacade>.Instance.NotifyPreLogoff(SessionKey, SessionId);
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());
                Singleton<BrokerAgentFacade>.Instance.NotifyLogoff(SessionKey, SessionId);
                DeleteFeatureUsageFlagKeys();
            }

            CleanupSession(WinBaseFsm.EndSessionCaps.AllWithoutLockWorkstation, true);

            CeipLogSessionTerminateEvent();

            Singleton<PrintManager>.Instance.NotifyRemoteConsoleLogoff(UserSid);
            Singleton<StateManager>.Instance.NotifyRemoteConsoleLogoff(UserSid);
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                //destroy data model objects for session parameters except session key and state
                SessionParametersDestroyAllExceptSessionKey();
                SessionParametersDestroySessionKey();

                Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);
            }

            // Channel access rights are removed last, after cleanup and the logoff notifications
            // that may still use the channels.
            RemoveUserAccessRightsFromCommunicationChannelUserAgent(UserSid);
            RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(UserSid);
            RemoveUserAccessRightsFromCommunicationChannelIcaIface(UserSid);

            transitionResult.SetSuccess();

            functionTrace.Exit();
        }

        private void RemoteConsoleLoggedOn_OnLock(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            SetSessionInLockedStateEvent();

            NotifyShellRemoteConsoleOnLock();

            transitionResult.SetSuccess();

            functionTrace.Exit();
        }

        private void RemoteConsoleLoggedOn_OnRemoteConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            FsmEventRemoteConsoleDisconnect remoteConsoleDisconnectEvt = evt as FsmEventRemoteConsoleDisconnect;

            string log = "ICA CONNECTION - About to disconnect an active session. Reason: ";
            // The reason is only logged; any value outside the four named cases is logged as
            // Unknown.
            switch (remoteConsoleDisconnectEvt.Reason)
            {
                case BROKENCLASS.Unexpected:
                    log += "Unexpected";
                    break;
                case BROKENCLASS.Disconnect:
                    log += "Disconnect";
                    break;
                case BROKENCLASS.Terminate:
                    log += "Terminate";
                    break;
                case BROKENCLASS.DisconnectForAcrReconnection:
                    log += "Disconnect for Acr reconnection";
                    break;
                default:
                    log += "Unknown";
                    break;
            }

            functionTrace.AOLogSupport(FunctionTraceLevel.Important, log);

            bool shutdownFlag = false;
            // The shell is stopped unconditionally here, since in the logged-on state it is known
            // to be running.
            RequestStopShell();

            // After the remote console info is removed, the session is published as a disconnected
            // console session before the broker is notified of the disconnect.
            SessionParametersDestroyRemoteConsoleInfo();
            SessionParametersSetProtocol(Protocol.PROTOCOL_CONSOLE);
            SessionParametersSetSessionState(Session_State.Disconnected);

            // Feature-usage keys are copied before the broker disconnect notice and deleted after
            // it, as in logoff.
            CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);
            DeleteFeatureUsageFlagKeys();
            if (RemotePc.IsEnabled)
            {
                // Console Disconnect should be handled as a client-disconnect event for VDCDL/PoolingManagement 
                // scenarios.
                shutdownFlag = true;
            }
            CleanupSession(WinBaseFsm.EndSessionCaps.All, shutdownFlag, remoteConsoleDisconnectEvt.Reason);

            transitionResult.SetSuccess();

            functionTrace.Exit();
        }
    }
}
