/*
 * Handles state-machine events for one Windows session. It picks a start state from a
 * terminal-services session record, rebuilds user data for a session that was already logged on,
 * and reacts to remote-console events. Generic_OnRemoteConsoleConnect is the main path: it creates
 * the ICA session, asks the broker agent to validate the connection, stores the returned
 * credentials and licensing values in fields, then pushes single-sign-on data to whichever
 * authenticators are registered. State is shared through singletons such as HotCache, StackManager
 * and CommunicationChannelsFacade, and through partial-class fields such as SessionId, SessionKey
 * and the _last* results.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Security.Principal;
using Obrotro.Portica.EventLog;
using Obrotro.Portica.Base;
using Obrotro.Portica.Interop;
using Obrotro.Utils.Diagnostics;
using Obrotro.LaunchErrorReporter;

namespace Obrotro.Portica
{
    internal partial class Win7MainFsm : WinBaseFsm
    {
        /// <summary>
        /// Maps the station name and connect state to one of four initial states. For example, a
        /// name of "rdp-tcp#3" with WTSActive is uppercased to "RDP-TCP#3", which starts with RDP,
        /// so the state is RemoteSessionLoggedOn. A null name falls through to ConsoleLoggedOut.
        /// </summary>
        public override void SetInitialStateExistingSession(WTS_SESSION_INFO sessionInfo)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Uppercasing makes the CONSOLE and RDP checks case-insensitive. Turning null into an
            // empty string keeps StartsWith from being called on null.
            string stationName = (sessionInfo.WinStationName == null) ? String.Empty : sessionInfo.WinStationName.ToUpper();

            if (stationName == "CONSOLE")
            {
                // Only WTSActive counts as logged on; every other connect state, a disconnected
                // one for example, gives the logged-out variant.
                if (sessionInfo.State == WTS_CONNECTSTATE_CLASS.WTSActive)
                {
                    functionTrace.Log(FunctionTraceLevel.Normal, "SessionId: {0} InitialState: ConsoleLoggedOn", sessionInfo.SessionId);
                    SetInitialState(StateIds.ConsoleLoggedOn);
                }
                else
                {
                    functionTrace.Log(FunctionTraceLevel.Normal, "SessionId: {0} InitialState: ConsoleLoggedOut", sessionInfo.SessionId);
                    SetInitialState(StateIds.ConsoleLoggedOut);
                }
            }
            else if (stationName.StartsWith("RDP"))
            {
                if (sessionInfo.State == WTS_CONNECTSTATE_CLASS.WTSActive)
                {
                    functionTrace.Log(FunctionTraceLevel.Normal, "SessionId: {0} Initial state: RemoteSessionLoggedOn", sessionInfo.SessionId);
                    SetInitialState(StateIds.RemoteSessionLoggedOn);
                }
                else
                {
                    functionTrace.Log(FunctionTraceLevel.Normal, "SessionId: {0} Initial state: RemoteSessionLoggedOut", sessionInfo.SessionId);
                    SetInitialState(StateIds.RemoteSessionLoggedOut);
                }
            }
            else 
            {
                // Every station name that is neither CONSOLE nor starts with RDP ends up here,
                // including the empty name produced from null.
                functionTrace.Log(FunctionTraceLevel.Error, "Failed to deduce initial existing FSM state => assume ConsoleLoggedOut");
                functionTrace.Log(FunctionTraceLevel.Normal, "SessionId: {0} Initial state: ConsoleLoggedOut", sessionInfo.SessionId);
                SetInitialState(StateIds.ConsoleLoggedOut);           
            }
            functionTrace.Exit();            
        }

        /// <summary>
        /// This is used specifically for PICA restart scenarios (crash or auto-update)
        /// where we need to do additional work for existing (i.e. already logged on) user sessions
        /// </summary>
        public override void InitializeLoggedOnExistingSession()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            try
            {
                if (!Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(SessionId))
                {
                    functionTrace.Log(FunctionTraceLevel.Normal, "SessionAgent is not registered for sessionId: {0} => begin to wait 5 seconds for SessionAgent to register", SessionId);
                    if (!Singleton<CommunicationChannelsFacade>.Instance.SessionAgentGetRegisteredWaitHandle(SessionId).WaitOne(5000))
                    {
                        functionTrace.Log(FunctionTraceLevel.Normal, "Timeout while waiting for SessionAgent to be registered for sessionId: {0} => give up initializing logged on exisiting session", SessionId);
                    }
                    else
                    {
                        functionTrace.Log(FunctionTraceLevel.Normal, "Finished to wait for SessionAgent to be registered for sessionId: {0}", SessionId);
                    }
                }

                // This second check covers both an agent that was registered from the start and
                // one whose wait handle was signalled in time.
                if (Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(SessionId))
                {
                    // The token handle must be initialized first because the WindowsIdentity below
                    // is built from UserTokenHandle. The using block disposes the identity, but
                    // the SID string it produced is kept in UserSid.
                    InitializeUserTokenHandle();

                    // don't just copy it from SessionInfo as it seems to sometimes return erroneous results,
                    // e.g. trying to logon with domain\user-TEST it has the user ending up being then SYSTEM

                    using (WindowsIdentity wi = new WindowsIdentity(UserTokenHandle))
                    {
                        UserSid = wi.User.ToString();
                    }
                    functionTrace.Log("Retrieved UserSid (from UserTokenHandle): {0}", UserSid);

                    string username    = String.Empty;
                    string domain      = String.Empty;
                    int usernameResult = 0;
                    int domainResult   = 0;

                    // The username and domain queries fail independently. A failure records the
                    // last Win32 error for the log and substitutes "??unknown??", so Username and
                    // Domain are always assigned.
                    if (!Wtsapi32.WTSQuerySessionUsername(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint)SessionId, out username))
                    {
                        usernameResult = Marshal.GetLastWin32Error();
                        functionTrace.Log(FunctionTraceLevel.Error, "WTSQuerySessionUsername failed with last error: {0}", usernameResult);
                        username = "??unknown??";
                    }

                    if (!Wtsapi32.WTSQuerySessionDomain(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint)SessionId, out domain))
                    {
                        domainResult = Marshal.GetLastWin32Error();
                        functionTrace.Log(FunctionTraceLevel.Error, "WTSQuerySessionDomain failed with last error: {0}", domainResult);
                        domain = "??unknown??";
                    }
                    functionTrace.Log(FunctionTraceLevel.Debug, "Retrieved from WTS API Username: {0} Domain: {1}", username, domain);

                    // User info is written to the session parameters before the state is set to
                    // ICA. Access rights on the three communication channels are then granted to
                    // the SID taken from the token, not from the WTS queries.
                    Username = username;
                    Domain = domain;
                    SessionParametersSetUserInfo();
                    SessionParametersSetSessionState(Ica.Session_State.ICA);
                    AddUserAccessRightsToCommunicationChannelUserAgent(UserSid);
                    AddUserAccessRightsToCommunicationChannelFusChoiceDialog(UserSid);
                    AddUserAccessRightsToCommunicationChannelIcaIface(UserSid);
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed, so a partly initialized session stays as
                // it is and the caller is not told.
                functionTrace.Except(ex);
            }
            functionTrace.Exit();
        }

        #region StateEntryHandlers

        /// <summary>
        /// Runs on entry to any state; it logs the new state name and refreshes WMI so the
        /// published data matches the current state.
        /// </summary>
        private void Generic_AnyStateEntryHandler(FsmEvent evt, FsmState currentState, FsmState previousState)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            functionTrace.Log("Current state name is: {0}", CurrentStateName);
            UpdateWMI();
            functionTrace.Exit();
        }

        #endregion

        #region Event Handler

        /// <summary>
        /// Fallback for events that the current state does not handle. It always reports success,
        /// so an unhandled event never fails the transition.
        /// </summary>
        private void Generic_OnDefaultTransition(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Info, "Event: {0} CurrentState: {1}", evt, CurrentStateName);

            // A RemoteConsoleConnect that lands here arrived in a state with no handler for it, so
            // a warning with its transaction id is logged before the event is dropped.
            if (evt.EnumIndex == EventIds.RemoteConsoleConnect.EnumIndex)
            {
                functionTrace.AOLogSupport(FunctionTraceLevel.Warn, "ICA CONNECTION - A Remote Console Connect event was received while in a wrong FSM state. TransactionId: {0}", ((FsmEventRemoteConsoleConnect)evt).Connection.TransactionId);
            }

            functionTrace.Log("{0} default transition => do nothing...", CurrentStateName);
            transitionResult.SetSuccess();
            functionTrace.Exit();
        }

        /// <summary>
        /// Translates the broker's validation verdict into the license result kept in
        /// _lastLicenseResult. For example, DENIED becomes LICENSE_RESULT_OUT_OF_LICENSES. ALLOW
        /// and any value not listed both give LICENSE_RESULT_LICENSED.
        /// </summary>
        private StackControlCallback.LICENSE_RESULT ConvertValidateResultToLicenseResult(StackControlCallback.VALIDATE_RESULT validateResult)
        {
            switch (validateResult)
            {
                // backwards compatibility, shouldn't be used with XenDesktop
                case StackControlCallback.VALIDATE_RESULT.ALLOWED_ANONYMOUS:
                    return StackControlCallback.LICENSE_RESULT.LICENSE_RESULT_ANONYMOUS;
                // used for modern legacy license counting connection, like "any mobile device", or "any desktop"
                case StackControlCallback.VALIDATE_RESULT.DENIED:
                    return StackControlCallback.LICENSE_RESULT.LICENSE_RESULT_OUT_OF_LICENSES;
                // shouldn't happen with XenDesktop
                case StackControlCallback.VALIDATE_RESULT.DENIED_UNLICENSED:
                    return StackControlCallback.LICENSE_RESULT.LICENSE_RESULT_NO_LICENSES_FOUND;
                // this is the default
                case StackControlCallback.VALIDATE_RESULT.ALLOW:
                    return StackControlCallback.LICENSE_RESULT.LICENSE_RESULT_LICENSED;
                default:
                    return StackControlCallback.LICENSE_RESULT.LICENSE_RESULT_LICENSED;
            }
        }

        /// <summary>
        /// Handles an incoming remote-console connection from ICA session creation through
        /// validation to credential handoff. The flags newIcaSessionCreated and credentialsTaken
        /// record how far the handler got, so the outer catch undoes only the steps that actually
        /// ran.
        /// </summary>
        private void Generic_OnRemoteConsoleConnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool newIcaSessionCreated             = false;
            bool credentialsTaken                 = false;
            bool isSmartcard                      = false;
            bool isAzureADSSOn                    = false;
            bool isRcgSSOn                        = false;
            string transactionId                  = String.Empty;
            FsmEventRemoteConsoleConnect rcEvent  = null;

            try
            {
                _euemData.SessionCreation.DurationStart();

                rcEvent = evt as FsmEventRemoteConsoleConnect;

                // The transaction id is captured early so the outer catch can still report the
                // failed launch event with it.
                transactionId = rcEvent.Connection.TransactionId;
                //WDSER: This event tracks the creation of a new (i.e. HDX) session and the validation of the user session
                Reporter.ObrotroCvadLaunchEvent(transactionId, "EstablishSession", "start", "ESTABLISH_SESSION", "VDA is creating a new session for the incoming ICA connection or reconnecting to an existing session", "VdaSessionMgrWS");


                functionTrace.AOLogSupport(FunctionTraceLevel.Info, "ICA CONNECTION - Session Checkpoint: Request dismiss screen saver (if any). TransactionId: {0}", transactionId);
                // Dismiss a potentially active screen saver
                RequestDismissScreenSaver();
                functionTrace.AOLogSupport(FunctionTraceLevel.Info, "ICA CONNECTION - Session Checkpoint: Creating session. TransactionId: {0}", transactionId);

                // If session creation fails, the display goes back to local, the KVM session ends
                // and digitizer input is re-enabled before the throw. Because newIcaSessionCreated
                // is still false, the outer catch does not call CleanupSession.
                if (!Singleton<StackManager>.Instance.CreateIcaSession(DisplayManager, rcEvent.Connection, rcEvent.Stack, rcEvent.RemoteIPAddress, SessionId, rcEvent.ConnectionAlreadyAccepted, SessionKey))
                {
                    functionTrace.AOLogSupport(FunctionTraceLevel.Critical, "ICA CONNECTION - Session Checkpoint: StackManager.CreateIcaSession failed. TransactionId: {0}", transactionId);

                    DisplayManager.SwitchDisplayToLocal(true);
                    Singleton<KVMControl>.Instance.SessionEnd();
                    EnableDisableHIDDigitizerInputDevices(true);
                    transitionResult.SetFailure();
                    throw new PorticaException("Session Checkpoint: StackManager.CreateIcaSession failed");
                }
                // From here on, any exception makes the outer catch reset rcEvent.Result to false
                // and clean up the whole session.
                newIcaSessionCreated = true;
                rcEvent.Result = true;

                _euemData.SessionCreation.DurationEnd();
                Singleton<Euem>.Instance.RecordSessionCreationDurationEnd(SessionId, _euemData.SessionCreation.End.ToString());
                _euemData.CredentialObtention.DurationStart();

                // Notify KVM that a session started and maybe wants to use it's keyboard
                Singleton<KVMControl>.Instance.SessionStart();

                // Consider Digitizer under untrusted session as default to be injection mode regardless of configuration.
                EnableDisableHIDDigitizerInputDevices(false);

                using (LockedItem<IcaSession> lockedIcaSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    Singleton<HotCache>.Instance.IsSmartCard = lockedIcaSession.Item.ClientConfig.IsSmartCard;
                    isSmartcard = lockedIcaSession.Item.ClientConfig.IsSmartCard;
                    isAzureADSSOn = lockedIcaSession.Item.ClientConfig.IsAzureADSSOn;
                    isRcgSSOn = lockedIcaSession.Item.ClientConfig.IsRcgSSOn;
                    functionTrace.Log(FunctionTraceLevel.Info, "ClientConfig: IsSmartCard: {0} IsAzureADSSOn: {1} IsRcgSSOn: {2}", isSmartcard, isAzureADSSOn, isRcgSSOn);
                }

                // The session is marked as running, and its key, protocol and INIT state are
                // written to the session parameters before the broker agent is notified of the
                // connection.
                Singleton<HotCache>.Instance.SetIsIcaSessionRunning(true, SessionId);
                SessionParametersSetSessionKey();
                SessionParametersSetProtocol(Ica.Protocol.VD_ICA);
                SessionParametersSetSessionState(Ica.Session_State.INIT);

                // Fire ICA_Session_Started WMI event
                Singleton<BrokerAgentFacade>.Instance.NotifyConnected(SessionKey, SessionId);

                // Retrieve and consume related AcrDecisions
                InitializeAcrDecisionBooleans();

                bool bAcrEnabled;
                bool bAcrConnection;
                bool bAcrRequiresReauthentication;
                // These three flags drive the rest of the handler. bAcrConnection skips broker
                // validation completely, so result keeps its default-constructed values.
                // bAcrRequiresReauthentication blocks sending sign-on credentials. bAcrEnabled
                // keeps credentials instead of clearing them after they are sent.
                RetrieveAcrDecisionBooleans(out bAcrEnabled, out bAcrConnection, out bAcrRequiresReauthentication);

                StackControlCallback.ValidationResult4 result = new StackControlCallback.ValidationResult4();

                // Only non-ACR connections take ownership of credentials and ask the broker to
                // validate. credentialsTaken is set straight away so the outer catch clears them
                // if a later step throws.
                if (!bAcrConnection)
                {
                    TakeOwnershipOfCredentials();
                    credentialsTaken = true;

                    StackControlCallback.ConnectionDetails2 connectionDetails2 = BuildRemoteConsoleConnectionDetails();
                    connectionDetails2.CasTransactionID = rcEvent.Connection.TransactionId;

                    try
                    {
                        Reporter.ObrotroCvadLaunchEvent(transactionId, "ValidateConnection", "start", "VALIDATE", "VDA requests Broker to validate an ICA connection request", "VdaSessionMgrWS");
                        // Both catch blocks below log the failure, report the launch error, write
                        // an event-log entry and then rethrow, so the outer catch always performs
                        // the session cleanup.
                        result = Singleton<BrokerAgentFacade>.Instance.BrokerAgentValidateConnection(connectionDetails2);
                        Reporter.ObrotroCvadLaunchEvent(transactionId, "ValidateConnection", "end", "VALIDATE_OK", "Broker validated an incoming ICA connection request from the VDA", "VdaSessionMgrWS");
                    }
                    catch (COMException ex) // so we specifically know a Licensing deny happened
                    {
                        functionTrace.AOLogSupport(FunctionTraceLevel.Critical, "ICA CONNECTION - Broker Agent could not validate the connection. TransactionId: {0}", transactionId);
                        functionTrace.Except(ex);

                        Reporter.ObrotroCvadLaunchEvent(transactionId, "ValidateConnection", "error", "VALIDATE_FAILED", "Broker failed to validate an incoming ICA connection request from the VDA", "VdaSessionMgrWS");

                        // The HRESULT is compared with the value the trailing comment names. Any
                        // other code is formatted as eight hex digits; for example, ErrorCode -1
                        // gives "0xFFFFFFFF".
                        if (ex.ErrorCode == -2147446773) // E_EXCHANGE_FAILED
                        {
                            functionTrace.Log(FunctionTraceLevel.Error, "BrokerAgent ValidateConnection failed with deny (HRESULT: E_EXCHANGE_FAILED) => disconnect remote console session immediately");
                            ObrotroProvider.EventWriteErrorBrokeragentFailedToValidateConnection("E_EXCHANGE_FAILED");
                        }
                        else
                        {
                            string hexErrorCode = "0x" + ex.ErrorCode.ToString("X8");
                            functionTrace.Log(FunctionTraceLevel.Error, "BrokerAgent ValidateConnection failed with HRESULT: {0} => disconnect remote console session immediately", hexErrorCode);
                            ObrotroProvider.EventWriteErrorBrokeragentFailedToValidateConnection(hexErrorCode);
                        }
                        throw;
                    }
                    catch (Exception ex) // all other generic errors during validation
                    {
                        functionTrace.AOLogSupport(FunctionTraceLevel.Critical, "ICA CONNECTION - Broker Agent could not validate the connection. TransactionId: {0}", transactionId);
                        functionTrace.Except(ex);

                        Reporter.ObrotroCvadLaunchEvent(transactionId, "ValidateConnection", "error", "VALIDATE_FAILED", "Broker failed to validate an incoming ICA connection request from the VDA", "VdaSessionMgrWS");

                        functionTrace.Log(FunctionTraceLevel.Error, "BrokerAgent ValidateConnection failed with generic exception => disconnect remote console session immediately");

                        ObrotroProvider.EventWriteErrorBrokeragentFailedToValidateConnection("Generic Exception");
                        throw;
                    }

                    // Null and empty strings both count as invalid. The encrypted password is
                    // usable only when it is non-null and its first dimension holds at least one
                    // element.
                    bool domainIsValid = !String.IsNullOrEmpty(result.Domain);
                    bool userNameIsValid = !String.IsNullOrEmpty(result.UserName);
                    bool encryptedPasswordAvailable = ((result.EncryptedPassword != null) && (result.EncryptedPassword.GetLength(0) > 0));

                    // The session key is replaced only when the broker returned a Guid other than
                    // ZeroGuid. Otherwise the old key is kept, and an error is logged unless
                    // auto-listen debug mode is on.
                    if (result.SessionKey != ZeroGuid)
                    {
                        functionTrace.Log(FunctionTraceLevel.Normal, "After BrokerAgent ValidateConnection SessionKey override => previous SessionKey: {0} new SessionKey: {1}", SessionKey, result.SessionKey);
                        SessionKey = result.SessionKey;
                    }
                    else if (!PorticaService.IsAutoListenDebugModeSelected)
                    {
                        functionTrace.Log(FunctionTraceLevel.Error, "BrokerAgent ValidateConnection failed to return valid SessionKey => SessionKey override not done");
                        functionTrace.AOLogSupport(FunctionTraceLevel.Critical, "ICA CONNECTION - Broker Agent failed to return valid SessionKey. SessionKey override not done. TransactionId: {0}", transactionId);
                    }

                    // Credentials from the result are applied only when username, domain and
                    // password are all present and neither SSO flag is set. The other branches
                    // only log. In debug mode with incomplete data and no SSO flag, none of the
                    // branches matches and nothing is logged.
                    if (userNameIsValid && domainIsValid && encryptedPasswordAvailable && !(isAzureADSSOn || isRcgSSOn))
                    {
                        functionTrace.Log(FunctionTraceLevel.Verbose, "BrokerAgent ValidateConnection returned: Username: {0} Domain: {1}", result.UserName, result.Domain);
                        SetCredentialsFromValidationResult(result, (string)Ticket);
                    }
                    else if (!PorticaService.IsAutoListenDebugModeSelected && !(isAzureADSSOn || isRcgSSOn))
                    {
                        functionTrace.Log(FunctionTraceLevel.Info, "BrokerAgent ValidateConnection did not return valid Username/Domain/EncryptedPassword" +
                            " (possible SSOn/Passthrough scenario) => setting credentials not done. Username: {0} Domain: {1} EncryptedPassword: {2}",
                            userNameIsValid ? "Valid" : "Invalid", domainIsValid ? "Valid" : "Invalid", encryptedPasswordAvailable ? "Valid" : "Invalid");

                    }
                    else if (isAzureADSSOn)
                    {
                        functionTrace.Log(FunctionTraceLevel.Info, "Azure AD SSOn Passthrough scenario => do not set credentials from the Broker/BrokerAgent");
                    }
                    else if (isRcgSSOn)
                    {
                        functionTrace.Log(FunctionTraceLevel.Info, "Remote Credential Guard Passthrough scenario => do not set credentials from the Broker/BrokerAgent");
                    }

                    // The validation outcome is kept in fields: any nonzero IsReconnect becomes
                    // true, and the validate result is converted through
                    // ConvertValidateResultToLicenseResult.
                    _lastIsReconnect = (result.IsReconnect == 0) ? false : true;
                    _lastEncryptionLevel = result.EncryptionLevel;
                    _lastLicenseResult = ConvertValidateResultToLicenseResult(result.ValidateResult);
                    _lastLicenseMessage = result.LicenseMessage;
                    _lastLicenseMessageTitle = result.LicenseMessageTitle;
                    _lastBrokeredUserSid = result.BrokeredUserSid;
                    functionTrace.Log(FunctionTraceLevel.Info, "IsReconnect: {0} EncryptionLevel: {1} LicenseResult: {2} BrokeredUserSid: {3}", _lastIsReconnect,
                                      _lastEncryptionLevel, _lastLicenseResult, _lastBrokeredUserSid);
                }
                // The enforce-autologon check runs only for non-ACR, non-smartcard connections
                // whose credentials are password type and whose default credentials are valid.
                // Failing the check throws, which triggers full cleanup in the outer catch.
                bool validCreds = Credentials.IsPasswordCredentialType();
                if ((!bAcrConnection && !isSmartcard) && validCreds && ValidDefaultCredentials)
                {
                    VerifyClientCredentials();

                    // Config option: do not allow RC ICA connections without client credentials 
                    if (!ValidateEnforceAutoLogon())
                    {
                        functionTrace.Log(FunctionTraceLevel.Normal, "EnforceAutoLogon: failed to validate ClientCredentials => cancel RemoteConsole session");
                        ObrotroProvider.EventWriteErrorEnforceAutoLogon("");
                        throw new PorticaException("EnforceAutoLogon: failed to validate ClientCredentials => cancel RemoteConsole session");
                    }
                }

                // A failed SAS injection is logged but does not stop the connection.
                if (!SAS.InjectSAS())
                {
                    functionTrace.Log(FunctionTraceLevel.Error, "SAS.InjectSAS failed");
                }

                // The password sign-on path needs a registered authenticator, no smart card, and
                // valid default or other credentials. The ACR condition reduces to "not an ACR
                // connection, or no reauthentication required". Credentials are cleared afterwards
                // unless ACR is enabled.
                if (AuthenticatorIsRegistered)
                {
                    if (!Singleton<HotCache>.Instance.IsSmartCard)
                    {
                        if (ValidDefaultCredentials || ValidOtherCredentials)
                        {
                            if (!bAcrConnection || (bAcrConnection && !bAcrRequiresReauthentication))
                            {
                                if (!AlwaysPromptForCredentials() && !KeepLockOnReconnect())
                                {
                                    SendSSOnCredentials();
                                }
                            }
                            if (!bAcrEnabled)
                            {
                                ClearCredentials();
                            }
                        }
                    }
                }

                // This mirrors the password path for smart cards, but only default credentials
                // qualify and the SCard authenticator receives them.
                if (SCardAuthenticatorIsRegistered)
                {
                    if (Singleton<HotCache>.Instance.IsSmartCard)
                    {
                        if (ValidDefaultCredentials) // sessionKey end up not in the session keys generated, to be checked
                        {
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
                    }
                }

                // Azure AD credentials are sent only for non-ACR connections that do not force a
                // prompt or keep the lock. They are cleared whatever the value of bAcrEnabled.
                if (AADAuthenticatorIsRegistered && ValidAADCredentials)
                {
                    if (!bAcrConnection && !AlwaysPromptForCredentials() && !KeepLockOnReconnect())
                    {
                        SendSSOnAADCredentials();
                    }

                    ClearCredentials();
                }

                // App protection data comes only from broker validation, so ACR connections never
                // reach this block. Braces are swapped for brackets only in the logged copy;
                // _appProtectionData keeps the original text. A failed send is logged and
                // swallowed.
                if (!bAcrConnection && !String.IsNullOrEmpty(result.AppProtectionData))
                {
                    _appProtectionData = result.AppProtectionData;
                    string msgToEvLog = _appProtectionData.Replace('{', '[');
                    msgToEvLog = msgToEvLog.Replace('}', ']');
                    functionTrace.Log(FunctionTraceLevel.Normal, "Session {0}: _appProtectionData received by Session Manager from BrokerAgent: {1}", SessionId, msgToEvLog);

                    if (AppProtectionSvcIsRegistered)
                    {
                        MsgAppProtectionData msgDataToSend = new MsgAppProtectionData(_appProtectionData, SessionId);

                        try
                        {
                            functionTrace.Log(FunctionTraceLevel.Info, "Sending message to AppProtection service");
                            Singleton<CommunicationChannelsFacade>.Instance.AppProtectionSendMessage(SessionId, msgDataToSend);
                        }
                        catch (Exception ex)
                        {
                            functionTrace.Except(ex);
                        }
                    }

                }

                // The logon keyboard layout is sent under the same reauthentication rule used for
                // the sign-on credentials.
                if (LogonUIKbLayoutIsRegistered)
                {
                    if (!bAcrConnection || (bAcrConnection && !bAcrRequiresReauthentication))
                    {
                        SendLogonKeyboardLayout();
                    }
                }

                // Telemetry is logged only after every earlier step has succeeded, just before
                // success is reported.
                CeipLogConnectEvent(bAcrConnection);
                CeipLogConnectionState();
                CeipLogSessionStartEvent(bAcrConnection);
                CeipLogReceiverVersion(bAcrConnection);

                transitionResult.SetSuccess();
            }
            catch (Exception ex)
            {
                functionTrace.Except(ex);

                if (transitionResult.IsSuccess)
                {
                    transitionResult.SetFailure();
                }

                if (newIcaSessionCreated)
                {
                    rcEvent.Result = false;
                    CleanupSession(EndSessionCaps.All, true);
                }

                if (credentialsTaken)
                {
                    ClearCredentials();
                }

                Reporter.ObrotroCvadLaunchEvent(transactionId, "EstablishSession", "error", "ESTABLISH_SESSION_FAILED", "VDA failed to create a new session for the incoming ICA connection or reconnect to an existing session", "VdaSessionMgrWS");

                functionTrace.Exit();

                throw;
            }
            functionTrace.Exit();
        }

        /// <summary>
        /// Handles the switch from the temporary session to the remote console. If an IcaSession
        /// exists it is told the session id; its absence is logged as expected. Display problems
        /// are logged but not treated as failures.
        /// </summary>
        private void Generic_OnSwitchToRemoteConsole(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            try
            {
                using (LockedItem<IcaSession> lockedIcaSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    if(lockedIcaSession != null && lockedIcaSession.Item != null)
                    {
                        lockedIcaSession.Item.NotifyNewSession((uint)SessionId);
                    }
                    else
                    {
                        functionTrace.Log(FunctionTraceLevel.Normal, "Unable to retrieve IcaSession object (expected) => not notifying new session");
                    }
                }

                DisplayManager displayManager = Singleton<SessionManager>.Instance.GetDisplayManager();
                if (displayManager == null)
                {
                    functionTrace.Log(FunctionTraceLevel.Error, "Failed to find temporary session DisplayManager");
                }
                else
                {
                    // The temporary session's display manager is switched back to local with false
                    // as its argument; a failure is only logged.
                    if (!displayManager.SwitchDisplayToLocal(false))
                    {
                        functionTrace.Log(FunctionTraceLevel.Error, "Failed SwitchDisplayToLocal for temporary session DisplayManager");
                    }
                }

                // Retrieve and consume related AcrDecisions
                InitializeAcrDecisionBooleans();

                bool bAcrEnabled;
                bool bAcrConnection;
                bool bAcrRequiresReauthentication;
                RetrieveAcrDecisionBooleans(out bAcrEnabled, out bAcrConnection, out bAcrRequiresReauthentication);

                // Get any credentials which may already be owned and set in KVM
                if (bAcrEnabled && !bAcrConnection)
                {
                    TakeOwnershipOfCredentials();
                }

                // Force some events to update
                Singleton<SessionManager>.Instance.SetDisplayManager(DisplayManager);
                // The display manager, running flag and console-ready event are set again so that
                // listeners see an update for this session.
                Singleton<HotCache>.Instance.SetIsIcaSessionRunning(true, SessionId);
                Singleton<SessionManager>.Instance.SetConsoleSessionReadyEvent();

                transitionResult.SetSuccess();
            }
            catch (Exception ex)
            {
                // Any exception cleans up the session and marks the transition failed. Unlike the
                // connect handler, the exception is not rethrown.
                functionTrace.Except(ex);
                // do some basic cleanup as we initially created a new session
                CleanupSession(EndSessionCaps.All, true);
                if (transitionResult.IsSuccess)
                {
                    transitionResult.SetFailure();
                }
            }
            functionTrace.Exit();
        }

       
        
        /// <summary>
        /// Sets feature-usage flags for the given session id. The TLS report call runs outside the
        /// try block, so an exception it throws reaches the caller. Flag 22u is set when secure HDX
        /// is enabled, and flag 21u when adaptive scaling is enabled.
        /// </summary>
        private void ReportCtxFufData(int SessionId)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // THIS FUNCTION IS TO ONLY LIGHT UP CFUF FEATURES
            // THIS FUNCTION IS EXPECTED TO  BE CALLED ONLY ONCE PER SESSION 

            // For every session which uses Obrotro TLS, we will write the flag that CFUF counts to show usage of Obrotro TLS.
            IcaSession.reportTLSTrasnportInfo((uint)SessionId, true);
            try
            {
                // For every session that uses secureICA, we write the Flags that CFUF counts to show the usage of SecureHDX; levels are (Basic, Signature or SSL and HighestAvailable)
                if(StackManager.IsSecureHDXEnabled())
                     CtxFuf.CtxFufSetFeatureUsageFlag((uint)SessionId, 22u);
                   
                // Not doing this before because of a plus: icawd check for HDXGraphicsEnable value in registry HKLM:\SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\icawd was found that retuns 
                //  "true" even in case where it doesn't exist or customer has ACS /setting "Use hardware acceleration for graphics" set to false (#LCA-1313344). We are now directly reading our own reg value

              
                using (RegistryKey keyLM = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("System\\CurrentControlSet\\Control\\Terminal Server\\Wds\\icawd"))
                {
                    // Adaptive scaling counts as enabled unless the key exists and the value is a
                    // DWORD equal to 0. A missing key, a missing value, a string "0" or a DWORD 1
                    // all leave it enabled.
                    bool bAdaptiveScalingEnabled = true;
                    if (keyLM != null)
                    {
                        object obValue = keyLM.GetValue("AdaptiveScalingEnabled");
                        // Confirm that its got the right type and the value is set to "0"
                        if (obValue != null && keyLM.GetValueKind("AdaptiveScalingEnabled") == RegistryValueKind.DWord && (int)obValue == 0)
                            bAdaptiveScalingEnabled = false;
                    }
                    functionTrace.Log(FunctionTraceLevel.Normal, "AdaptiveScalingEnabled {0}", bAdaptiveScalingEnabled);
                    if (bAdaptiveScalingEnabled == true)
                    {
                        CtxFuf.CtxFufSetFeatureUsageFlag((uint)SessionId, 21u);
                    }
                }
            }
            catch (Exception ex)
            {
                functionTrace.Except(ex);
            }

            functionTrace.Exit();
        }
        #endregion
      
    }
}
