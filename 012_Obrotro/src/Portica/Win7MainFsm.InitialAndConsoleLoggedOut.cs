/*
 * Event handlers for a Windows session state machine, each taking an FsmEvent and an
 * FsmTransitionResult, doing its side effects and then marking the result as success, failure, or
 * failure going to one of the error states. Generic handlers are shared across states: the
 * brokered-ticket handler validates the connection with the broker agent and stores the session
 * key, credentials and license fields on the instance. Initial-state handlers mostly report
 * success, or move to an error state when an event shows an earlier connect event was missed.
 * ConsoleLoggedOut handlers record the user SID and grant that SID access to three communication
 * channels, either at PreLogon or, if PreLogon never ran, at Logon; ConsoleLoggedOn handlers send
 * logoff notifications and remove the same rights. Disconnect and logoff paths destroy session
 * parameters before the session key and call DestroyWinFsm last.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;

using Obrotro.Ica;
using Obrotro.Portica;
using Obrotro.Portica.Base;
using Obrotro.Portica.EventLog;
using Obrotro.Portica.Interop;
using Obrotro.StackControlCallback;

namespace Obrotro.Portica
{
    internal partial class Win7MainFsm : WinBaseFsm
    {
        #region Generic events Handlers

        /// <summary>
        /// Reads client configuration flags, then validates the connection with the broker agent
        /// only when both tickets are present and the second starts with a backslash. Validation
        /// may replace SessionKey, set credentials, fill the _last* fields and either send single
        /// sign-on credentials or mark the session as waiting for an authenticator. The result is
        /// success unless an exception is thrown, and _lastRemoteSessionValidateConnectionStatus
        /// records which of the two outcomes happened.
        /// </summary>
        private void Generic_OnBrokeredRemoteSessionTicket(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Both flags default to false, so a configuration that never sets them counts as no
            // pass-through.
            bool IsAzureADSSOn = false;
            bool IsRcgSSOn = false;

            try
            {
                // The as-cast yields null for any other event type; reading Ticket1 from it would
                // then throw, and the catch below turns that into a failure.
                FsmEventBrokeredRemoteSessionTicket eventBrokeredRemoteSessionTicket = evt as FsmEventBrokeredRemoteSessionTicket;
                // The IcaSession lock is held only while the three flags are copied; the locals
                // carry them past the using block, so the broker call below runs without the lock.
                using (LockedItem<IcaSession> lockedIcaSession = Singleton <LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    // The smart-card flag is copied into the HotCache singleton, not kept in a
                    // local.
                    Singleton<HotCache>.Instance.IsSmartCard = lockedIcaSession.Item.ClientConfig.IsSmartCard;
                    IsAzureADSSOn = lockedIcaSession.Item.ClientConfig.IsAzureADSSOn;
                    IsRcgSSOn = lockedIcaSession.Item.ClientConfig.IsRcgSSOn;
                    trace.Log(FunctionTraceLevel.Info, "ClientConfig: IsSmartCard: {0} IsAzureADSSOn: {1} IsRcgSSOn: {2}", lockedIcaSession.Item.ClientConfig.IsSmartCard, IsAzureADSSOn, IsRcgSSOn);
                }

                string ticket1 = eventBrokeredRemoteSessionTicket.Ticket1;
                string ticket2 = eventBrokeredRemoteSessionTicket.Ticket2;
                // Only the presence of each ticket is logged, never its contents.
                trace.Log(FunctionTraceLevel.Info, "Ticket1: {0} Ticket2: {1}", ticket1 != null ? "present" : "null", ticket2 != null ? "present" : "null");

                // Proxy passes the ProxyUsername (e.g. using "\G182I==") in the second ticket
                if (ticket1 != null && ticket2 != null && ticket2.StartsWith("\\"))
                {
                    // The leading backslash of the second ticket is dropped before joining:
                    // ticket1 "ab" and ticket2 "\cd" give "abcd".
                    String userName = ticket1 + ticket2.Substring(1);
                    TakeOwnershipOfBrokeredRemoteSessionCredentials(userName);

                    // SkipConditionCheck - ConnectionDetails2 struct has been user reviewed to be used here.
                    ConnectionDetails2 connectionDetails = BuildRemoteSessionConnectionDetails();

                    // Validate the connection with the Broker... with this new call, the BA will immediately return
                    // because we are not in user impersonation
                    ValidationResult4 validationResult = Singleton<BrokerAgentFacade>.Instance.BrokerAgentValidateConnection(connectionDetails);

                    // Null and empty strings both count as invalid.
                    bool haveValidDomainName = !string.IsNullOrEmpty(validationResult.Domain);
                    bool haveValidUserName = !string.IsNullOrEmpty(validationResult.UserName);
                    // The password must be non-null and have at least one element in its first
                    // dimension.
                    bool haveValidPassword = (validationResult.EncryptedPassword != null) && (validationResult.EncryptedPassword.GetLength(0) > 0);

                    // SessionKey is replaced only by a non-zero GUID; a zero key from the broker
                    // agent leaves the current SessionKey in place.
                    if (validationResult.SessionKey != ZeroGuid)
                    {
                        trace.Log(FunctionTraceLevel.Advanced, "After BrokerAgent ValidateConnection SessionKey override => previous SessionKey: {0} new SessionKey: {1}", SessionKey, validationResult.SessionKey);
                        SessionKey = validationResult.SessionKey;
                    }
                    else
                    {
                        //XA-72991
                        if (!PorticaService.IsAutoListenDebugModeSelected)
                        {
                            // This message is suppressed when auto-listen debug mode is selected.
                            trace.Log(FunctionTraceLevel.Important, "BrokerAgent ValidateConnection failed to return valid SessionKey => SessionKey override not done");
                        }
                    }

                    // Credentials are taken from the validation result only when user name, domain
                    // and password are all valid and neither Azure AD nor Remote Credential Guard
                    // pass-through is on. The instance's Ticket property is passed, not the
                    // event's tickets.
                    if (haveValidUserName && haveValidDomainName && haveValidPassword && !IsAzureADSSOn && !IsRcgSSOn)
                    {
                        trace.Log(FunctionTraceLevel.Verbose, "BrokerAgent ValidateConnection returned: Username: {0} Domain: {1}", validationResult.UserName, validationResult.Domain);
                        SetCredentialsFromValidationResult(validationResult, Ticket);
                    }
                    else
                    {
                        //XA-72991
                        if (!PorticaService.IsAutoListenDebugModeSelected && !IsAzureADSSOn && !IsRcgSSOn)
                        {
                            // Reached for incomplete broker data with no pass-through flag outside
                            // debug mode; in debug mode with neither flag set, nothing is logged.
                            trace.Log(FunctionTraceLevel.Important, "BrokerAgent ValidateConnection failed to return valid Username/Domain/EncryptedPassword => setting credentials not done. Username: {0} Domain: {1} EncryptedPassword: {2}", haveValidUserName ? "Valid" : "Invalid", haveValidDomainName ? "Valid" : "Invalid", haveValidPassword ? "Valid" : "Invalid");
                        }
                        else if (IsAzureADSSOn)
                        {
                            trace.Log(FunctionTraceLevel.Info, "Azure AD SSOn Passthrough scenario => do not set credentials from the Broker/BrokerAgent");
                        }
                        else if (IsRcgSSOn)
                        {
                            trace.Log(FunctionTraceLevel.Info, "Remote Credential Guard Passthrough scenario => do not set credentials from the Broker/BrokerAgent");
                        }
                    }

                    // Any non-zero IsReconnect value means a reconnect.
                    _lastIsReconnect = validationResult.IsReconnect != 0;
                    // These values are kept on the instance even when credentials were not set.
                    _lastLicenseResult = ConvertValidateResultToLicenseResult(validationResult.ValidateResult);
                    _lastLicenseMessage = validationResult.LicenseMessage;
                    _lastLicenseMessageTitle = validationResult.LicenseMessageTitle;
                    _lastBrokeredUserSid = validationResult.BrokeredUserSid;

                    trace.Log(FunctionTraceLevel.Info, "IsReconnect: {0} LicenseResult: {1} BrokeredUserSid: {2}", _lastIsReconnect, _lastLicenseResult, _lastBrokeredUserSid);

                    // With an authenticator registered, credentials are sent only if neither
                    // always-prompt nor keep-lock-on-reconnect applies, and ClearCredentials runs
                    // in both cases, so stored credentials do not outlive this step.
                    if (AuthenticatorIsRegistered)
                    {
                        if (AlwaysPromptForCredentials() == false && KeepLockOnReconnect() == false)
                        {
                            SendSSOnCredentials();
                        }
                        
                        // XA-82899
                        ClearCredentials();
                    }
                    else
                    {
                        // Without a registered authenticator nothing is sent; this flag records
                        // that the brokered session is waiting for one.
                        BrokeredRemoteSessionWaitForAuthenticator = true;
                    }
                }

                // Also reached when the ticket branch was skipped, so a missing second ticket or
                // one without a leading backslash still ends as success here.
                _lastRemoteSessionValidateConnectionStatus = RemoteSessionValidateConnectionStatus.CalledFromBrokeredTicketEventWithSuccess;
                transitionResult.SetSuccess();
            }
            catch (Exception except)
            {
                trace.Except(except);
                // SetFailure is called only if the result was already marked success; a result
                // that is already a failure is left as it was.
                if (transitionResult.IsSuccess)
                {
                    transitionResult.SetFailure();
                }

                // The failure status is written even if the exception came before any broker call.
                _lastRemoteSessionValidateConnectionStatus = RemoteSessionValidateConnectionStatus.CalledFromBrokeredTicketEventWithFailure;
            }

            trace.Exit();
        }

        /// <summary>
        /// Stops the listeners, then logs off the session while impersonating the session user's
        /// token. A failed logoff call is only logged; the transition always reports success.
        /// </summary>
        private void Generic_OnLogoffUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Singleton<StackManager>.Instance.StopListenersWithDelay(1, true);
            IntPtr tokenHandle = this.UserTokenHandle;

            // The WindowsIdentity constructor throws on a zero token, and that exception is not
            // caught here.
            using (WindowsIdentity wi = new WindowsIdentity(tokenHandle))
            {
                // Disposing the impersonation context at the end of the using block reverts the
                // thread to its own identity.
                using (wi.Impersonate())
                {
                    // Logoff session
                    bool isSuccess = Wtsapi32.WTSLogoffSession(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint)SessionId, false);
                    if (!isSuccess)
                    {
                        // The Win32 error code is read right after the failing call, before any
                        // other call can overwrite it.
                        int lastError = Marshal.GetLastWin32Error();
                        trace.Log(FunctionTraceLevel.Important, "Wtsapi32.WTSLogoffSession: failed with last error: {0}", lastError);
                    }
                }
            }

            transitionResult.SetSuccess();
            trace.Exit();
        }

        /// <summary>
        /// Same impersonated pattern as logoff, but disconnects instead and does not stop the
        /// listeners first.
        /// </summary>
        private void Generic_RemoteSession_OnDisconnectUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            IntPtr tokenHandle = this.UserTokenHandle;

            using (WindowsIdentity wi = new WindowsIdentity(tokenHandle))
            {
                using (wi.Impersonate())
                {
                    // Disconnect session
                    bool isSuccess = Wtsapi32.WTSDisconnectSession(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint)SessionId, false);
                    if (!isSuccess)
                    {
                        int lastError = Marshal.GetLastWin32Error();
                        trace.Log(FunctionTraceLevel.Important, "Wtsapi32.WTSDisconnectSession: failed with last error: {0}", lastError);
                    }
                }
            }

            transitionResult.SetSuccess();
            trace.Exit();
        }

        /// <summary>
        /// For a remote console, listeners are stopped before the disconnect is triggered, and the
        /// result is always success.
        /// </summary>
        private void Generic_RemoteConsole_OnDisconnectUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Singleton<StackManager>.Instance.StopListenersWithDelay(1, true);

            TriggerRemoteConsoleDisconnect();

            transitionResult.SetSuccess();
            trace.Exit();
        }

        /// <summary>
        /// The SAS warning is stopped when the remote user cancelled or the local user rejected,
        /// and cleaned up for every other response. The transition succeeds when the remote user
        /// timed out, when the local user timed out in LocalUserWins mode, or when the local user
        /// accepted; anything else, including a local timeout in another mode, goes to the error
        /// state.
        /// </summary>
        private void Generic_RemoteConsole_OnRemotePCTakeoverControl(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            FsmEventRemotePCTakeoverControl eventRemotePCTakeoverControl = evt as FsmEventRemotePCTakeoverControl;
            // A non-takeover event would make this cast null and throw on the log line, which has
            // no catch here.
            trace.Log(FunctionTraceLevel.Advanced, "Response={0}, Mode={1}", eventRemotePCTakeoverControl.Response, RemotePc.RpcaMode);

            if (eventRemotePCTakeoverControl.Response == RpcaResponseType.RemoteUserCancelled || eventRemotePCTakeoverControl.Response == RpcaResponseType.LocalUserRejected)
            {
                StopSasWarning();
            }
            else
            {
                CleanupSasWarning();
            }

            if (eventRemotePCTakeoverControl.Response == RpcaResponseType.RemoteUserTimedOut
                || (eventRemotePCTakeoverControl.Response == RpcaResponseType.LocalUserTimedOut && RemotePc.RpcaMode == RpcaModes.LocalUserWins)
                || eventRemotePCTakeoverControl.Response == RpcaResponseType.LocalUserAccepted)
            {
                // Domain and user are joined with a backslash: domain "CORP" and user "alice" give
                // "CORP\alice".
                string userFQN = this.Credentials.DomainName + "\\" + this.Credentials.UserName;

                // Only the two timeout cases write an event log entry; an accepted takeover writes
                // none.
                if (eventRemotePCTakeoverControl.Response == RpcaResponseType.LocalUserTimedOut)
                {
                    ObrotroProvider.EventWriteEventLocalUserTakeoverPCSasTimedout(userFQN, (uint)(RemotePc.RpcaTimeOut - 4));
                }
                else if (eventRemotePCTakeoverControl.Response == RpcaResponseType.RemoteUserTimedOut)
                {
                    ObrotroProvider.EventWriteEventLocalUserTakeoverPCSasAllowed(userFQN);
                }

                transitionResult.SetSuccess();
            }
            else
            {
                transitionResult.SetFailureGoingToErrorState();
            }

            trace.Exit();
        }

        #endregion

        #region Initial state's event handlers

        /// <summary>
        /// An RDP protocol on a console connect sends the machine to the error state; any other
        /// protocol type succeeds.
        /// </summary>
        private void Initial_OnConsoleConnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (Singleton<SessionManager>.Instance.RetrieveClientProtocolType(SessionId) == WTS_CLIENTPROTOCOLTYPE.Rdp)
            {
                transitionResult.SetFailureGoingToErrorState();
            }
            else
            {
                transitionResult.SetSuccess();
            }

            trace.Exit();
        }

        /// <summary>
        /// SetFailure keeps the machine in Initial, then one of the two error-state variants
        /// replaces it: the second for an RDP session, the first otherwise.
        /// </summary>
        private void Initial_OnAuthenticatorRegistered(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            transitionResult.SetFailure(); // Stay in the Initial state!   

            if (Singleton<SessionManager>.Instance.RetrieveClientProtocolType(SessionId) == WTS_CLIENTPROTOCOLTYPE.Rdp)
            {
                trace.Log(FunctionTraceLevel.Warning, "(!) Warning: detected missing RemoteConnect event => attempt to recover with transition to RemoteSessionLoggedOut state");
                // OK, maybe we missed the RemoteConnect/STATE_CHANGE event somehow; try to remote-connect somehow.
                transitionResult.SetFailureGoingToErrorState2();
            }
            else
            {
                trace.Log(FunctionTraceLevel.Warning, "(!) Warning: detected missing ConsoleConnect event => attempt to recover with transition to ConsoleLoggedOut state");
                // OK, maybe we missed the ConsoleConnect event somehow; try to console-connect somehow.
                transitionResult.SetFailureGoingToErrorState1();
            }


            trace.Exit();
        }

        //CVADHELP-4191
        private void Initial_OnSCardAuthenticatorRegistered(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            transitionResult.SetFailure(); // Stay in the Initial state!   

            if (Singleton<SessionManager>.Instance.RetrieveClientProtocolType(SessionId) == WTS_CLIENTPROTOCOLTYPE.Rdp)
            {
                trace.Log(FunctionTraceLevel.Warning, "(!) Warning: detected missing RemoteConnect event => attempt to recover with transition to RemoteSessionLoggedOut state");
                // OK, maybe we missed the RemoteConnect/STATE_CHANGE event somehow; try to remote-connect somehow.
                transitionResult.SetFailureGoingToErrorState2();
            }
            else
            {
                trace.Log(FunctionTraceLevel.Warning, "(!) Warning: detected missing ConsoleConnect event => attempt to recover with transition to ConsoleLoggedOut state");
                // OK, maybe we missed the ConsoleConnect event somehow; try to console-connect somehow.
                transitionResult.SetFailureGoingToErrorState1();
            }

            trace.Exit();
        }

        //CVADHELP-9519
        private void Initial_OnAADAuthenticatorRegistered(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            transitionResult.SetFailure(); // Stay in the Initial state!   

            if (Singleton<SessionManager>.Instance.RetrieveClientProtocolType(SessionId) == WTS_CLIENTPROTOCOLTYPE.Rdp)
            {
                trace.Log(FunctionTraceLevel.Warning, "(!) Warning: detected missing RemoteConnect event => attempt to recover with transition to RemoteSessionLoggedOut state");
                // OK, maybe we missed the RemoteConnect/STATE_CHANGE event somehow; try to remote-connect somehow.
                transitionResult.SetFailureGoingToErrorState2();
            }
            else
            {
                trace.Log(FunctionTraceLevel.Warning, "(!) Warning: detected missing ConsoleConnect event => attempt to recover with transition to ConsoleLoggedOut state");
                // OK, maybe we missed the ConsoleConnect event somehow; try to console-connect somehow.
                transitionResult.SetFailureGoingToErrorState1();
            }

            trace.Exit();
        }

        /// <summary>
        /// Delegates completely to the generic ticket handler, so the transition outcome is
        /// whatever that handler sets, success or failure.
        /// </summary>
        private void Initial_OnBrokeredRemoteSessionTicket(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            trace.Log(FunctionTraceLevel.Warning, "(!) Warning: detected missing RemoteConnect event => attempt to recover with transition to RemoteSessionLoggedOut state");
            Generic_OnBrokeredRemoteSessionTicket(evt, transitionResult);

            trace.Exit();
        }

        /// <summary>
        /// Always succeeds, since nothing has been set up yet that would need cleanup.
        /// </summary>
        private void Initial_OnRemoteConnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Remote connect event just declares the intention to started, we really don't
            // have a call into the error state because there is nothing to actually cleanup.
            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// Session parameters other than the key are destroyed first, then the key, and the FSM is
        /// destroyed last; the result is still marked success after that call.
        /// </summary>
        private void Initial_OnConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Have to do this here because the below line causes the FSM to be destroyed.
            SessionParametersDestroyAllExceptSessionKey();

            SessionParametersDestroySessionKey();

            Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId); // Session destruction automatically removes all users assigned to this session
            
            transitionResult.SetSuccess();
            trace.Exit();
        }

        /// <summary>
        /// In the Initial state, power, shutdown, Ctrl+Alt+Del and service-stop events only trace
        /// and report success.
        /// </summary>
        private void Initial_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void Initial_OnPowerResume(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void Initial_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void Initial_OnCtrlAltDel(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        private void Initial_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }

        #endregion

        #region ConsoleLoggedOut_FSM state's event handlers

        /// <summary>
        /// Stores the event's user SID and grants it access to the user agent, choice dialog and
        /// ICA interface channels before success is reported. A wrong event type makes the cast
        /// null and throws on the log line.
        /// </summary>
        private void ConsoleLoggedOut_OnPreLogon(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // This is called in the ConsoleLoggedOut after WTS_EVENT_PRELOGON.  We have already called SSOAcceptContext.

            FsmEventPreLogon fsmEvent = evt as FsmEventPreLogon;
            trace.Log(FunctionTraceLevel.Info, "UserSid: {0}", fsmEvent.UserSid);

            // Logon checks this value to decide whether it must derive the SID and grant the
            // rights itself.
            UserSid = fsmEvent.UserSid;

            // Set user permissions on UserAgent-Normandy control channel
            this.AddUserAccessRightsToCommunicationChannelUserAgent(UserSid);

            this.AddUserAccessRightsToCommunicationChannelFusChoiceDialog(UserSid);

            // Set user permissions on the ica iface channel
            this.AddUserAccessRightsToCommunicationChannelIcaIface(UserSid);

            // This will cause sctp_flow_engine to start listening.
            transitionResult.SetSuccess();
            trace.Exit();
        }

        /// <summary>
        /// Stores user name and domain, initializes the user token, fills in the SID and channel
        /// rights if PreLogon did not, then runs the post-console-connect step. Failures in the SID
        /// and post-connect steps are only logged, so the transition always succeeds.
        /// </summary>
        private void ConsoleLoggedOut_OnLogon(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            FsmEventLogon fsmEvent = evt as FsmEventLogon;
            // Logged only at the Sensitive trace level, since it carries user name and domain.
            trace.Log(FunctionTraceLevel.Sensitive, "Username: {0} Domain: {1}", fsmEvent.Username, fsmEvent.Domain);

            this.Username = fsmEvent.Username;
            this.Domain = fsmEvent.Domain;

            // Must run before the check below, which needs a non-zero UserTokenHandle to derive
            // the SID.
            InitializeUserTokenHandle();

            // Prelogon does not always get called
            if (string.IsNullOrEmpty(UserSid) && UserTokenHandle != IntPtr.Zero)
            {
                // Grab the logon user SID
                try
                {
                    // The identity is disposed right after the SID is read; the token handle
                    // itself is not closed by this block.
                    using (WindowsIdentity wi = new WindowsIdentity(UserTokenHandle))
                    {
                        // The SID is stored in its string form, for example "S-1-5-21-…-1001".
                        UserSid = wi.User.ToString();
                    }

                    // Set user permissions on UserAgent-Normandy control channel
                    AddUserAccessRightsToCommunicationChannelUserAgent(UserSid);

                    AddUserAccessRightsToCommunicationChannelFusChoiceDialog(UserSid);

                    // Set user permissions on the ica iface channel
                    AddUserAccessRightsToCommunicationChannelIcaIface(UserSid);
                }
                catch (Exception except)
                {
                    trace.Except(except);
                }
            }

            // SS-5060 last state before cleaning up the FSM
            try
            {
                // The false argument is passed as is; any exception is logged and does not change
                // the transition result.
                Generic_PostConsoleConnect(Username, Domain, false);
            }
            catch (Exception except)
            {
                trace.Except(except);
            }

            transitionResult.SetSuccess();
            trace.Exit();
        }


        /// <summary>
        /// Same teardown order as the Initial-state disconnect: non-key parameters, then the key,
        /// then the FSM.
        /// </summary>
        private void ConsoleLoggedOut_OnConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Have to do this here because the below line causes the FSM to be destroyed.
            SessionParametersDestroyAllExceptSessionKey();

            SessionParametersDestroySessionKey();

            Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId); // Session destruction automatically removes all users assigned to this session
           
            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// Delegates to the generic remote console connect, which sets the result. On an exception
        /// no result is set here; the session is torn down and marked disconnected over RDP.
        /// </summary>
        private void ConsoleLoggedOut_OnRemoteConsoleConnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            try
            {
                Generic_OnRemoteConsoleConnect(evt, transitionResult);
            }
            catch (Exception except)
            {
                trace.Except(except);

                SessionParametersDestroyAllExceptSessionKey();

                // The broker agent is told about the connection failure before the session key is
                // destroyed, because the notification uses SessionKey.
                Singleton<BrokerAgentFacade>.Instance.NotifyTerminate(SessionKey, SessionId,
                    StackControlCallback.SESSION_EVENT_REASON.SESSION_EVENT_REASON_CONNECTION_FAILURE);

                SessionParametersDestroySessionKey();
                // State and protocol are written after the key is gone, so the remaining session
                // parameters show a disconnected RDP session.
                SessionParametersSetSessionState(Ica.Session_State.Session_State_Disconnected);
                SessionParametersSetProtocol(Ica.Protocol.PROTOCOL_RDP);
            }

            trace.Exit();
        }

        /// <summary>
        /// Always succeeds, since nothing has been set up yet that would need cleanup.
        /// </summary>
        private void ConsoleLoggedOut_OnRemoteConnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Remote connect event just declares the intention to started, we really don't
            // have a call into the error state because there is nothing to actually cleanup.
            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// Waits up to the event's timeout for the session agent to register, then polls for a
        /// GfxMgr process in this session before switching the display to local. Any failure or
        /// timeout is only logged, so the transition always succeeds.
        /// </summary>
        private void ConsoleLoggedOut_OnSwitchDisplayToLocal(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            FsmEventSwitchDisplayToLocal switchDisplayEvent = evt as FsmEventSwitchDisplayToLocal;

            try
            {
                // Measures the registration wait so that the GfxMgr poll gets only what remains of
                // the same timeout.
                Stopwatch watch = Stopwatch.StartNew();

                // XA-62529 Wait for the SessionAgent to register
                if (!Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(SessionId))
                {
                    trace.Log(FunctionTraceLevel.Advanced,
                        "SessionAgent is not registered for sessionId: {0} => begin to wait {1} milliseconds for SessionAgent to register",
                        SessionId, switchDisplayEvent.Timeout);

                    // WaitOne returns false on timeout; registration is checked again below either
                    // way, so an agent that registers just after the timeout still lets the switch
                    // go ahead.
                    if (!Singleton<CommunicationChannelsFacade>.Instance.SessionAgentGetRegisteredWaitHandle(SessionId).WaitOne(switchDisplayEvent.Timeout))
                    {
                        trace.Log(FunctionTraceLevel.Advanced,
                            "Timeout while waiting for SessionAgent to be registered for sessionId: {0} => give up switching display to local from ConsoleSession",
                            SessionId);
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Advanced,
                           "Finished to wait for SessionAgent to be registered for sessionId: {0}",
                           SessionId);
                    }
                }

                if (Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(SessionId))
                {
                    watch.Stop();
                    // Remaining budget is the timeout minus the elapsed time, floored at 1000 ms:
                    // with a timeout of 5000, elapsed 3200 gives 1800, elapsed 4700 gives 300
                    // which becomes 1000, and elapsed 6000 gives 0 which also becomes 1000.
                    double elapsed = watch.ElapsedMilliseconds;
                    int latestTimeout = 0;
                    if (elapsed >= switchDisplayEvent.Timeout)
                    {
                        latestTimeout = 0;
                    }
                    else
                    {
                        latestTimeout = switchDisplayEvent.Timeout - (int)elapsed;
                    }
                    if (latestTimeout < 1000)
                    {
                        latestTimeout = 1000;
                    }
                    // The logged value is the full event timeout, not the remaining budget
                    // actually used.
                    trace.Log(FunctionTraceLevel.Advanced,
                      "Begin to wait {0} milliseconds for GfxMgr to be started in sessionId: {1}", switchDisplayEvent.Timeout, SessionId);
                    bool isSuccess = false;
                    bool isBreak = false;
                    // Each pass checks once and sleeps 500 ms: a budget of 1800 gives checks at i
                    // = 0, 500, 1000 and 1500, four checks and at most four sleeps; 1000 gives two
                    // checks.
                    for (int i = 0; i < latestTimeout; i += 500)
                    {
                        // Process names are matched without the .exe extension, across all
                        // sessions on the machine.
                        var allgfxprocess = Process.GetProcessesByName("GfxMgr");
                        foreach (var gfxproc in allgfxprocess)
                        {
                            // Only a GfxMgr running in this FSM's session counts; instances in
                            // other sessions are ignored.
                            if (gfxproc.SessionId == SessionId)
                            {
                                isBreak = true;
                                isSuccess = true;
                                break;
                            }
                        }
                        if (isBreak)
                        {
                            break;
                        }
                        trace.Log(FunctionTraceLevel.Info,
                            "Wait 500 millseconds (polling) for in-session GfxMgr to start - iteration: {0}",
                            i / 500);
                        Thread.Sleep(500);
                    }
                    trace.Log(FunctionTraceLevel.Advanced,
                       "Finished to wait for GfxMgr to be started in sessionId: {0} with {1}",
                   
                       SessionId, isSuccess ? "success" : "failure");

                    // The display is switched only after GfxMgr is found in the session; a failed
                    // switch is logged and not retried.
                    if (isSuccess)
                    {
                        // SS-14821 perform the switch display from the FSM rather than from the SessionAgent
                        if (!DisplayManager.SwitchDisplayToLocal(true))
                        {
                            trace.Log(FunctionTraceLevel.Important,
                                "DisplayManager.SwitchDisplayToLocal failed");
                        }
                    }
                }
            }
            catch (Exception except)
            {
                // Exceptions, including a null cast when the event is of another type, are logged
                // and then swallowed.
                trace.Except(except);
            }

            // We should not not affect the fsm condition
            transitionResult.SetSuccess();

            trace.Exit();
        }
        

        /// <summary>
        /// In the ConsoleLoggedOut state, power, shutdown, Ctrl+Alt+Del and service-stop events
        /// only trace and report success.
        /// </summary>
        private void ConsoleLoggedOut_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }
        private void ConsoleLoggedOut_OnPowerResume(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            transitionResult.SetSuccess();

            trace.Exit();
        }
        private void ConsoleLoggedOut_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            transitionResult.SetSuccess();
            trace.Exit();
        }
        private void ConsoleLoggedOut_OnCtrlAltDel(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            transitionResult.SetSuccess();
            trace.Exit();
        }
        private void ConsoleLoggedOut_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            transitionResult.SetSuccess();
            trace.Exit();
        }
        #endregion

        #region ConsoleLoggedOn_FSM state's event handlers

        /// <summary>
        /// Passes the user token to the print manager before the session logs off.
        /// </summary>
        private void ConsoleLoggedOn_OnPreLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Singleton<PrintManager>.Instance.NotifyUserLogoff(SessionId, UserTokenHandle);

            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// Marks the session as in pre-logoff and notifies the broker agent. Unless delayed logoff
        /// notification is enabled, it also sends the logoff notification and destroys the session
        /// parameters and the FSM. Channel access rights for UserSid are removed in every case,
        /// after the print and state managers are told of the console logoff.
        /// </summary>
        private void ConsoleLoggedOn_OnLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            SessionParametersSetSessionInPreLogoff(true);
            Singleton<BrokerAgentFacade>.Instance.NotifyPreLogoff(SessionKey, SessionId);

            // XA-65802 - don't send PreLogoff
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                // Feature usage flags are copied under the session key's GUID string before the
                // logoff notification and deleted right after it.
                CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());
                Singleton<BrokerAgentFacade>.Instance.NotifyLogoff(SessionKey, SessionId);
                DeleteFeatureUsageFlagKeys();
            }

            // Print and state managers are notified by SID whether or not logoff notification is
            // delayed.
            Singleton<PrintManager>.Instance.NotifyConsoleLogoff(UserSid);
            Singleton<StateManager>.Instance.NotifyConsoleLogoff(UserSid);

            // XA-65802 - do not cleanup the Session State Object until logged off and delay logoff is not enabled
            // As long as the session id exists, some workflows will kick back in (e.g. we will write the SAC / LAC during Logoff event)
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                // With delayed notification enabled, the parameters and FSM are kept, so the
                // session's state object is still there for later logoff handling.
                SessionParametersDestroyAllExceptSessionKey();
                SessionParametersDestroySessionKey();

                // SS-3902 Free client resources which are not linked to a user
                Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);
            }

            // Rights are removed for the same SID that PreLogon or Logon granted them to.
            RemoveUserAccessRightsFromCommunicationChannelUserAgent(UserSid);
            RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(UserSid);
            RemoveUserAccessRightsFromCommunicationChannelIcaIface(UserSid);

            transitionResult.SetSuccess();

            trace.Exit();
        }

        /// <summary>
        /// Only sets the locked-state event and reports success.
        /// </summary>
        private void ConsoleLoggedOn_OnLock(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            SetSessionInLockedStateEvent();

            transitionResult.SetSuccess();

            trace.Exit();
        }

        #endregion
    }
}
