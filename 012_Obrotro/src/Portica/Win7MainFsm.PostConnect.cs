using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using Obrotro.Diagnostics;
using Obrotro.GroupPolicy.Accessors;
using Obrotro.GroupPolicy.GpfxObjects;
using Obrotro.GroupPolicy;
using Obrotro.Portica.Base;
using Obrotro.Portica.ICA;
using Obrotro.Portica.EventLog;
using Obrotro.Ica;
using Obrotro.Lic;
using Obrotro.ICA;
using Obrotro.Utils;

namespace Obrotro.Portica
{
    /// <summary>
    /// Generic VDA Main Fsm for Win 7 / Win 8.X 
    /// </summary>
    internal partial class Win7MainFsm : WinBaseFsm
    {
        #region GenericProcessing

        #region Generic_PostRemoteConsoleConnect
        //------------------------------------------------------------------------------
        // Function:      Win7MainFsm.Generic_PostRemoteConsoleConnect().
        //
        // Description:   Post-processing of a Remote Console (a.k.a. Client Access) ICA connection.
        //
        // Pseudo Code:   -Evaluate the resultant set of policy for this user.
        //                -Start Session Tracking.
        //                -Publish Connection and Session User Info.
        //
        // Arguments    : username - user who is logging in
        //                domain - Domain to which user belongs
        //                reconnect - if it is reconnect or fresh connection
        //                reconnectForPrinting - if this function is been called for printing reconnect
        //
        // Returns      : none.
        //
        // Notes        : 
        //------------------------------------------------------------------------------
        private void Generic_PostRemoteConsoleConnect(
            String  username,       // in
            String  domain,         // in
            Boolean reconnect,      // in
            Boolean reconnectForPrinting)       // in
        {
            // Every exit calls trace.Exit: the normal end does, and so does the catch block before
            // it rethrows.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // ACR-related declarations.
            bool bAcrEnabled = false;
            // RetrieveAcrDecisionBooleans fills these three flags. bAcrEnabled picks the
            // stack-manager signal, blocks the listener stop and triggers ACR setup.
            // bAcrConnection skips policy evaluation and the network-type report.
            bool bAcrConnection = false;
            bool bAcrRequiresReauthentication = false;

            // Declared outside the try so the catch block can tag its failure launch event with
            // the same transaction ID. If the locked item comes back null, the ?. operator leaves
            // this value null.
            string brokerTransacionId = string.Empty;
            try
            {
                {
                    // Each access to the shared IcaSession sits in its own using block, so the
                    // locked item is disposed as soon as that access ends rather than being held
                    // across the whole method.
                    using (LockedItem<IcaSession> session = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                    {
                        /* Retrieve the transaction ID of the Brokered session, for logging purposes */
                        brokerTransacionId = session?.Item.TransactionId;
                    }
                }


                // Apply ACR policy and in-session-HID parameters.
                RetrieveAcrDecisionBooleans(out bAcrEnabled, out bAcrConnection, out bAcrRequiresReauthentication);

                // Stack Manager Signal Client Connection.
                if (bAcrEnabled)
                {
                    // Only one of the two stack-manager signals is sent per connection, chosen by
                    // whether ACR is enabled.
                    StackManager.Instance.SignalConnectedWithAcrEnabled(true);
                }
                else
                {
                    StackManager.Instance.SignalConnected(true);
                }

                using (LockedItem<IcaSession> session = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    // The disconnect event is keyed by the username and domain passed in, not by
                    // the Username and Domain properties.
                    session.Item.SetDisconnectEventForUser(username, domain);
                }
                using (LockedItem<IcaSession> session = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    // A published-application session whose user fails the allowed-launch check is
                    // rejected here. The exception reaches the outer catch, which logs a
                    // failed-launch event and rethrows.
                    if (session.Item.IsPublishedApp && !session.Item.IsUserAllowedToLaunchApp(domain, username))
                    {
                        trace.AOLogSupport(FunctionTraceLevel.ERROR, "ICA CONNECTION - User is not in the list of allowed SIDs, and does not belong to any group allowed allowed for this published application. TransactionId: {0}", brokerTransacionId);
                        throw new PorticaException("Failed to validate user is allowed to launch this published application.");
                    }
                }

                // HDX Direct is set up only when multistream is off and the stack reports HDX
                // Direct support. Otherwise the else branch just logs, and nothing is triggered.
                if (!StackManager.Instance.IsMsiEnabled() && StackManager.Instance.IsHdxDirectSupported())
                {
                    // Zero means no version was forced from the registry. The policy block below
                    // checks for zero to decide whether to run.
                    uint hdxVersion = 0;
                    HdxDataTransportEnum msEnlightenedOverUdpEnabled;
                    // The adaptive transport policy is read once here. A TCP_ONLY value caps both
                    // forced and policy versions at HDXDirect_UdpFallback.
                    msEnlightenedOverUdpEnabled = (new IcaMiscellaneaAccessors()).HDXAdaptiveTransport;
                    // Check for registry-based forcing behavior
                    using (RegistryKey hdxWdsKey = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\Terminal Server\Wds\icawd\HdxDirect"))
                    {
                        // If the HdxDirect key is missing, no forcing applies and hdxVersion stays
                        // zero.
                        if (null != hdxWdsKey)
                        {
                            // See if we are forcing hdx direct on
                            object forceValue = hdxWdsKey.GetValue("ForceHdxDirect");

                            // Forcing applies only when ForceHdxDirect exists, is a DWORD and is
                            // nonzero. Because the int is reinterpreted as uint, a negative DWORD
                            // also counts as greater than zero.
                            if (null != forceValue && RegistryValueKind.DWord == hdxWdsKey.GetValueKind("ForceHdxDirect")
                                && (uint)(int)forceValue > 0)
                            {
                                // and if we want to force a specific version of hdx direct 
                                object versionValue = hdxWdsKey.GetValue("HdxDirectVersion");
                                // A forced version is honoured only if HdxDirectVersion exists as
                                // a DWORD. Any other case falls to the else branch and uses
                                // HDXDirect_UdpFallback.
                                if (null != versionValue && RegistryValueKind.DWord == hdxWdsKey.GetValueKind("HdxDirectVersion"))
                                {
                                    // Any value above HDXDirect_TcpTransport or below
                                    // HDXDirect_UdpFallback is clamped to HDXDirect_UdpFallback,
                                    // and so is any value when transport is TCP_ONLY. For example,
                                    // a forced HDXDirect_TcpTransport under a TCP_ONLY policy is
                                    // sent as HDXDirect_UdpFallback.
                                    hdxVersion = (uint)(int)versionValue;
                                    // If the forced version set is not in valid range then set it version 1.
                                    if (hdxVersion > (int)HdxDirectVersions.HDXDirect_TcpTransport || hdxVersion < (int)HdxDirectVersions.HDXDirect_UdpFallback || msEnlightenedOverUdpEnabled == HdxDataTransportEnum.TCP_ONLY)
                                    {
                                        hdxVersion = (int)HdxDirectVersions.HDXDirect_UdpFallback;
                                    }
                                    trace.Log(FunctionTraceLevel.INFO, "HdxDirect forcing to version {0}", hdxVersion);
                                }
                                else
                                {
                                    // Forcing is on but no usable version value exists, so the
                                    // fallback version is used. Since it is nonzero, the policy
                                    // lookup below is skipped.
                                    hdxVersion = (int)HdxDirectVersions.HDXDirect_UdpFallback;
                                }
                            }
                        }
                    }

                    // No version forcing set, default setup / policy
                    if (0 == hdxVersion)
                    {
                        // Reached only when no registry forcing produced a version. The
                        // HDXDirectMode policy then decides the version.
                        var msMode = (new IcaMiscellaneaAccessors()).HDXDirectMode;
                        switch (msMode)
                        {
                            // Enabled
                            case HDXDirectModeEnum.Enabled:
                                {
                                    // With the Enabled mode, the transport policy chooses the
                                    // version: TCP_ONLY gives HDXDirect_UdpFallback, and any other
                                    // value gives HDXDirect_TcpTransport.
                                    if (msEnlightenedOverUdpEnabled == HdxDataTransportEnum.TCP_ONLY)
                                    {
                                        // HDX Data Transport over UDP Policy is not enabled
                                        trace.Log(FunctionTraceLevel.INFO, "HDX Over Udp is set to use TCP only..Sending version 1 to stun manager");
                                        hdxVersion = (int)HdxDirectVersions.HDXDirect_UdpFallback;
                                    }
                                    else
                                        hdxVersion = (int)HdxDirectVersions.HDXDirect_TcpTransport;
                                }
                                break;
                            // Legacy
                            case HDXDirectModeEnum.Legacy:
                                // Legacy mode always maps to the fallback version, whatever the
                                // transport policy says.
                                hdxVersion = (int)HdxDirectVersions.HDXDirect_UdpFallback;
                                break;
                            // Any unrecognised mode value falls back to HDXDirect_UdpFallback
                            // instead of leaving hdxVersion at zero.
                            default:
                                trace.Log(FunctionTraceLevel.INFO, "KModeGet_ICAPolicies_HDXDirectMode invalid version. Defaulting to version 1");
                                hdxVersion = (int)HdxDirectVersions.HDXDirect_UdpFallback;
                                break;
                        }
                        trace.Log(FunctionTraceLevel.INFO, "HDX-Direct version {0} configured in policy", hdxVersion);
                    }

                    // By this point hdxVersion is nonzero on every path. The trigger passes the
                    // Username property of this object, not the username argument.
                    trace.Log(FunctionTraceLevel.INFO, "Trigger HDX Direct version {0} for user {1}", hdxVersion, Username);
                    Singleton<StackManager>.Instance.TriggerHDXDirect(hdxVersion, Username);
                }
                else
                {
                    // This branch is reached when multistream is enabled or HDX Direct is
                    // unsupported; no version is computed or triggered.
                    trace.Log(FunctionTraceLevel.INFO, "Failed to Trigger HDX Direct");
                }

                // Evaluate the resultant set of policy for this user.
                if (!bAcrConnection)
                {
                    // Policy evaluation for the user token runs only for connections that are not
                    // ACR connections.
                    EvaluateResultantSetOfPolicyForUser(UserTokenHandle, brokerTransacionId);
                }
                using (LockedItem<IcaSession> session = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    // A failure to unbind unused virtual channels is only logged and does not stop
                    // the connection.
                    if (!UnbindUnusedVirtualChannels(session.Item.Stack, session.Item.ID))
                    {
                        trace.Log(FunctionTraceLevel.DORQA, "Unbind Virtual channels failed");
                    }
                }
                NotifyUsbServicePoliciesReady();
                // When the call is a reconnect for printing, the print manager's logon
                // notification is skipped. The state manager below is notified in every case.
                if (!reconnectForPrinting)
                {
                    // MFPC 193112 -- start printing only if it is not reconnect for settings change
                    // Notify Universal Printing Manager of client logon
                    Singleton<PrintManager>.Instance.NotifyRemoteConsoleLogon(this.UserSid);
                }
                // MFPC 190491 -- Notify the XBox StateMgr user has logged on so we can alert the host in case TWAIN use is detected
                Singleton<StateManager>.Instance.NotifyRemoteConsoleLogon(this.UserSid);

                //---------------------------------------
                // Start Session Tracking.
                bool bIsCgpUsed = false;
                // Client details are stored and CGP usage is read under the same lock, so the flag
                // reflects the session just updated.
                using (LockedItem<IcaSession> session = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    session.Item.SetClientDetails(username, domain);
                    bIsCgpUsed = session.Item.IsCgpUsed();
                }

                // EnableMultiStream fills MsInfo by reference. Its Enabled and Timeout values set
                // the delay used when stopping listeners.
                MSI_RESULTANT_INFO MsInfo = new MSI_RESULTANT_INFO();
                EnableMultiStream(ref MsInfo);
                trace.Log(FunctionTraceLevel.INFO, "MsiEnabled: {0} Timeout: {1}", MsInfo.Enabled, MsInfo.Timeout);

                var hdxAdaptiveTransport = new IcaMiscellaneaAccessors().HDXAdaptiveTransport;
                trace.Log(FunctionTraceLevel.INFO, "HDX Enlightened Data Transport over UDP = {0}", hdxAdaptiveTransport);

                //If the policy "Allow real-time transport over UDP" is disabled, stop listener.
                if ( false == bIsCgpUsed && false == bAcrEnabled && hdxAdaptiveTransport == HdxDataTransportEnum.TCP_ONLY)
                {
                    // Listeners are stopped only when CGP is unused, ACR is disabled and transport
                    // is TCP_ONLY. The delay is MsInfo.Timeout when multistream is enabled,
                    // otherwise 7. For example, Enabled=1 with Timeout=30 gives 30, and Enabled=0
                    // gives 7 whatever Timeout holds.
                    trace.Log(FunctionTraceLevel.INFO, "Non-CGP/Non-SR connection, ACR is not enabled, and HDX Enlightened Data Transport over UDP is not enabled => stop listener(s) MsiEnabled: {0} Timeout: {1}", MsInfo.Enabled, (MsInfo.Timeout != 0) ? MsInfo.Timeout : 7u);

                    if (MsInfo.Enabled != 0)
                    {
                        Singleton<StackManager>.Instance.StopListenersWithDelay(MsInfo.Timeout, true);
                    }
                    else
                    {
                        Singleton<StackManager>.Instance.StopListenersWithDelay(7u, true);
                    }
                }

                // In brokered mode, the user the session was brokered for must match the logged-on
                // user. An empty or null brokered SID skips the comparison and allows the session.
                if (PorticaService.IsAgentOperationalModeBrokered)
                {
                    if (!string.IsNullOrEmpty(_lastBrokeredUserSid) && _lastBrokeredUserSid != this.UserSid)
                    {
                        trace.Log(FunctionTraceLevel.DORQA, "Brokered UserSid: {0} is different from (logged on) UserSid: {1} => logoff session", _lastBrokeredUserSid, this.UserSid);
                        trace.AOLogSupport(FunctionTraceLevel.ERROR, "ICA CONNECTION - User for whom the session was brokered ({0}) is not the same as the user attempting to logon ({1}). TransactionId: {2}", _lastBrokeredUserSid, this.UserSid, brokerTransacionId);
                        ObrotroProvider.EventWriteErrorBrokeredUserNotLoggedOnUser(_lastBrokeredUserSid, this.UserSid);
                        // The user sees the cancel-reason dialog before the exception ends setup
                        // and reaches the outer catch.
                        DisplayCancelReasonModalDialogToUser(ModalDialogTopic.BrokeredUserNotLoggedOnUser, DisplayCancelReasonModalDialogTimeout);
                        throw new PorticaException("Brokered UserSid is different from (logged on) UserSid");
                    }
                    trace.Log(FunctionTraceLevel.INFO, "Brokered UserSid is the same as (logged on) UserSid => allow session");
                }

                {
                    // When ForceVMHA is set, a non-published desktop launch by a user outside the
                    // Administrators group is allowed only if the AllowDesktopLaunchForNonAdmins
                    // policy is on; otherwise it throws.
                    if (PorticaService.IsForceVMHA == true)
                    {
                        IcaMiscellaneaAccessors icaPolicy = new IcaMiscellaneaAccessors(this.SessionId);
                        var isLaunchForNonAdminAllowed = icaPolicy.AllowDesktopLaunchForNonAdmins;
                        using (LockedItem<IcaSession> session = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                        {
                            if (session.Item.IsPublishedApp == false
                                && !IsUserPartOfAdministratorsGroup(this.UserTokenHandle))
                            {
                                if (isLaunchForNonAdminAllowed)
                                {
                                    trace.Log(FunctionTraceLevel.INFO, "Unpublished desktop launch request allowed for user");
                                }
                                else
                                {
                                    throw new PorticaException("Unpublished desktop launch request denied for user");
                                }
                            }
                        }
                    }

                    // The encryption check runs on every connection, whatever the ForceVMHA
                    // setting. A level that is too low writes an event and aborts setup.
                    bool bEncLevelOk = IsEncryptionLevelOk(this.SessionId);

                    if (!bEncLevelOk)
                    {
                        trace.Log(FunctionTraceLevel.DORQA, "Client encryption level is too low");
                        trace.AOLogSupport(FunctionTraceLevel.ERROR, "ICA CONNECTION - Client encryption level is too low. Aborting connection. TransactionId: {0}", brokerTransacionId);
                        ObrotroProvider.EventWriteErrorEncryptionLevelTooLow(string.Empty);
                        throw new PorticaException("Client encryption level is too low");
                    }
                }
                // CDPCI checks
                if ((int)_lastLicenseResult != (int)LicenseCheckoutResult.LicenseCheckoutSuccess)
                {
                    // The license check uses the result of the most recent checkout, which an
                    // earlier event stored. Both enums are cast to int because the field and the
                    // success constant are compared as numbers.
                    trace.Log(FunctionTraceLevel.DORQA, "No license available");
                    trace.AOLogSupport(FunctionTraceLevel.ERROR, "ICA CONNECTION - No license available. Aborting connection. TransactionId: {0}", brokerTransacionId);
                    ObrotroProvider.EventWriteErrorNoLicenseAvailable(string.Empty);
                    DisplayCancelReasonModalDialogToUser(ModalDialogTopic.FailureToCheckOutLicense, DisplayCancelReasonModalDialogTimeout, _lastLicenseMessage, _lastLicenseMessageTitle);
                    throw new PorticaException("No license available");
                }

                // A missing display manager is logged and tolerated. Logon notification is then
                // skipped, and setup continues.
                DisplayManager display = Singleton<SessionManager>.Instance.GetDisplayManager();
                if (display != null)
                {
                    display.NotifyLogon();
                }
                else
                {
                    trace.Log(FunctionTraceLevel.DORQA, "Display Manager is not available");
                }
                // These settings are only read for logging here. Nothing below uses them.
                PicaSessionParametersAccessors picaSessionSettings = new PicaSessionParametersAccessors();
                trace.Log(FunctionTraceLevel.INFO, "picaSessionSettings.IsPublishedApp: {0}", picaSessionSettings.IsPublishedApp);
                if (bAcrEnabled)
                {
                    // ACR setup uses the Domain and Username properties of this object, and runs
                    // only when ACR is enabled.
                    StackManager.Instance.Acr.SetupForUser(Domain, Username);
                }

                // Client drive mapping policies are refreshed for this session ID before the shell
                // launch notifications below.
                using (LockedItem<IcaSession> session = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    // MFPC 238892
                    session.Item.RefreshCdmPolicies((uint)this.SessionId);
                }
                Singleton<PrintManager>.Instance.NotifyRemoteConsoleLaunchShell();
                // The shell start is requested only if a user agent is already registered for this
                // session. Otherwise this method requests no shell start.
                if (Singleton<CommunicationChannelsFacade>.Instance.UserAgentIsRegistered(this.SessionId))
                {
                    this.RequestStartShell();
                }
                using (LockedItem<IcaSession> session = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    // The hot cache is updated and the session is then marked fully initialized,
                    // each under its own lock, before the new-session notifications.
                    session.Item.UpdateHotCache();
                }
                using (LockedItem<IcaSession> session = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    session.Item.SetSessionFullyInitialized();
                }

                //NOTE: This needs to be done here because the session information (UserName and Domain) are only available during the Launch Session Event: Tracker.SetupForUser()
                this.SetUsernameDomainInConfigurationManager(username, domain);

                // These calls has to be after CGP and Session Info as we use session information inside
                using (LockedItem<IcaSession> session = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    // The new-session notification goes out after SetClientDetails and the
                    // configuration-manager update above.
                    session.Item.NotifyNewSession((uint)this.SessionId);
                }
                Singleton<PrintManager>.Instance.NotifyNewRemoteConsoleSession(this.SessionId);

                //---------------------------------------
                // Publishing Connection and Session User Info Section.
                // Needed for user applications detection (MSRC app refresh an issue).
                this.SessionParametersSetSessionKey();
                // The session key is published first and then the protocol. Because the state
                // becomes Connected before the user info, consumers see a connected ICA session.
                this.SessionParametersSetProtocol(Ica.Protocol.IcaPicaProtocol);
                this.SessionParametersSetSessionState(Ica.Session_State.eSessionState_Connected);
                this.SessionParametersSetUserInfo();
                this.SessionParametersSetRemoteConsoleInfo();
                if (!reconnect)
                {
                    // The logon time is written only on a fresh connection, so a reconnect keeps
                    // the original logon time.
                    this.SessionParametersSetUserLogonTime();
                }
                using (LockedItem<IcaSession> session = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    // The session ID is set after the other parameters have been published.
                    session.Item.SetCtxSrSessionID();
                }

                //---------------------------------------
                if (reconnect)
                {
                    // A reconnect sends only NotifyReconnect. A new session sends NotifyLogon and
                    // then NotifyLogonComplete. Each case reports its own success launch event
                    // carrying the transaction ID.
                    Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(this.SessionKey, this.SessionId);

                    Obrotro.LaunchErrorReporter.Reporter.ObrotroCvadLaunchEvent(brokerTransacionId, "EstablishSession", "end", "ESTABLISH_SESSION_RECONNECT_OK", "VDA connected to an existing session", "VdaSessionMgrWS");
                }
                else
                {
                    Singleton<BrokerAgentFacade>.Instance.NotifyLogon(this.SessionKey, this.SessionId);
                    Singleton<BrokerAgentFacade>.Instance.NotifyLogonComplete(this.SessionKey, this.SessionId);

                    Obrotro.LaunchErrorReporter.Reporter.ObrotroCvadLaunchEvent(brokerTransacionId, "EstablishSession", "end", "ESTABLISH_SESSION_NEW_OK", "VDA created and connected to a new session", "VdaSessionMgrWS");
                }

                //---------------------------------------
                // Start Timer Section.
                this.StartConnectionAndIdleTimers();

                // Report network type data
                if (!bAcrConnection)
                {
                    // The network-type report is skipped for ACR connections, as policy evaluation
                    // was above.
                    this.ReportCtxFufData(this.SessionId);
                }
            }
            catch (Exception)
            {
                // Every exception thrown in the try block, including the PorticaExceptions raised
                // by the admission checks, produces one failed-launch event. The exception is then
                // rethrown with its original stack.
                Obrotro.LaunchErrorReporter.Reporter.ObrotroCvadLaunchEvent(brokerTransacionId, "EstablishSession", "error", "ESTABLISH_SESSION_FAILED", "VDA failed to create a new session for the incoming ICA connection or reconnect to an existing session", "VdaSessionMgrWS");  
                
                trace.Exit();
                throw;
            }
            // The normal completion path; the catch block has its own Exit call before it
            // rethrows.
            trace.Exit();
        }
        #endregion

        #region Generic_PostRemoteSessionConnect
        //------------------------------------------------------------------------------
        // Function:      Win7MainFsm.Generic_PostRemoteSessionConnect().
        //
        // Description:   Post-processing of a Remote Session (a.k.a. Direct Access) RDP connection.
        //
        // Pseudo Code:   -BrokerAgent Validate Connection.
        //                -Publish Connection and Session User Info.
        //
        // Notes        : 
        //------------------------------------------------------------------------------
        private void Generic_PostRemoteSessionConnect(
            String username,  // in
            String domain,    // in
            Boolean reconnect)     // in
        {
            // Unlike the remote console path, this method has no surrounding catch. Any
            // PorticaException it throws goes straight to the caller after the session state has
            // been adjusted.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Username and domain are stored first, before any notifications or broker calls.
            this.SetUsernameDomainInConfigurationManager(username, domain);

            // In brokered mode, a prior brokered ticket event (successful or failed) marks this as
            // a brokered session. That skips validation here and enables the checks further down.
            bool bBrokeredRemoteSession = false;
            if (PorticaService.IsAgentOperationalModeBrokered)
            {
                if (_lastRemoteSessionValidateConnectionStatus == RemoteSessionValidateConnectionStatus.CalledFromBrokeredTicketEventWithSuccess
                    || _lastRemoteSessionValidateConnectionStatus == RemoteSessionValidateConnectionStatus.CalledFromBrokeredTicketEventWithFailure)
                {
                    trace.Log(FunctionTraceLevel.INFO, "EventBrokeredRemoteSessionTicket processed before => Brokered RemoteSession");
                    bBrokeredRemoteSession = true;
                }
            }

            // The print and state managers are notified of the logon before validation, so they
            // are told even when the connection is later denied.
            Singleton<PrintManager>.Instance.NotifyUserLogon(this.SessionId, this.UserTokenHandle);
            Singleton<PrintManager>.Instance.NotifyRemoteSessionLogon(this.UserSid);
            Singleton<StateManager>.Instance.NotifyRemoteSessionLogon(this.UserSid);

            if (!bBrokeredRemoteSession)
            {
                //---------------------------------
                // Pre-Processing Brokering Section.
                // BrokerAgent Validate Connection.
                StackControlCallback.ConnectionDetails2 SESEvent = BuildRemoteSessionConnectionDetails();
                // If validation throws, valres keeps this freshly constructed value and
                // _appProtectionData is left unchanged.
                StackControlCallback.ValidationResult4 valres = new StackControlCallback.ValidationResult4();

                try
                {
                    // On success, the broker's app protection data is kept for the session and its
                    // session key may replace the current one below.
                    valres = Singleton<BrokerAgentFacade>.Instance.BrokerAgentValidateConnection(SESEvent);
                    this._appProtectionData = valres.AppProtectionData;
                }
                catch (COMException e)
                {
                    trace.Except(e);
                    // Both COM error branches only log; one specific HRESULT is logged as a deny,
                    // and in either case the connection proceeds as an unbrokered remote session.
                    if (e.ErrorCode == -2147446773)
                    {
                        trace.Log(FunctionTraceLevel.DORQA, "BrokerAgent ValidateConnection failed with deny (HRESULT: E_EXCHANGE_FAILED) => direct (unbrokered) remote session => do nothing and allow connection");
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.DORQA, "BrokerAgent ValidateConnection failed with HRESULT: 0x{0} => direct (unbrokered) remote session => do nothing and allow connection", e.ErrorCode.ToString("X8"));
                    }
                }
                catch (Exception e)
                {
                    // Any other exception is also swallowed, and the connection continues as a
                    // direct remote session.
                    trace.Except(e);
                    trace.Log(FunctionTraceLevel.DORQA, "BrokerAgent ValidateConnection failed with generic exception " + " => direct (unbrokered) remote session => do nothing and allow connection");
                }

                // The override happens before SessionParametersSetSessionKey, so the
                // broker-supplied key is the one that gets published and sent in the broker
                // notifications.
                if (valres.SessionKey != ZeroGuid)
                {
                    trace.Log(FunctionTraceLevel.INFO, "After BrokerAgent ValidateConnection SessionKey override => previous SessionKey: {0} new SessionKey: {1}", SessionKey, valres.SessionKey);
                    SessionKey = valres.SessionKey;
                }
                else if (!PorticaService.IsAutoListenDebugModeSelected)
                {
                    // A missing session key is reported unless auto-listen debug mode is selected;
                    // either way the existing SessionKey is kept.
                    trace.Log(FunctionTraceLevel.DORQA, "BrokerAgent ValidateConnection failed to return valid SessionKey => SessionKey override not done");
                }
            }

            //---------------------------------------
            // Publishing Connection and Session User Info Section.
            // Needed for user applications detection (MSRC app refresh an issue).
            this.SessionParametersSetSessionKey();
            // The protocol is published as the remote session protocol, and the state is set to
            // Connected, before any brokered denial below can reset them.
            this.SessionParametersSetProtocol(Ica.Protocol.IcaRemoteSessionProtocol);
            this.SessionParametersSetSessionState(Ica.Session_State.eSessionState_Connected);
            this.SessionParametersSetUserInfo();
            this.SessionParametersSetRemoteSessionInfo();
            if (!reconnect)
            {
                // As on the other paths, the logon time is recorded only when this is not a
                // reconnect.
                this.SessionParametersSetUserLogonTime();
            }


            if (reconnect)
            {
                // The broker is notified here even for brokered sessions that the checks below may
                // still reject.
                Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(this.SessionKey, this.SessionId);
            }
            else
            {
                Singleton<BrokerAgentFacade>.Instance.NotifyLogon(this.SessionKey, this.SessionId);
                Singleton<BrokerAgentFacade>.Instance.NotifyLogonComplete(this.SessionKey, this.SessionId);
            }

            // Brokered sessions are checked after the broker notifications. A mismatched user SID
            // or a failed license check undoes the published parameters and throws.
            if (bBrokeredRemoteSession)
            {
                if (PorticaService.IsAgentOperationalModeBrokered)
                {
                    // An empty brokered SID skips the comparison, as on the remote console path.
                    if (!string.IsNullOrEmpty(_lastBrokeredUserSid) && _lastBrokeredUserSid != this.UserSid)
                    {
                        trace.Log(FunctionTraceLevel.DORQA, "Brokered UserSid: {0} is different from (logged on) UserSid: {1} => logoff session", _lastBrokeredUserSid, this.UserSid);
                        DisplayCancelReasonModalDialogToUser(ModalDialogTopic.BrokeredUserNotLoggedOnUser, DisplayCancelReasonModalDialogTimeout);

                        // Perform same steps as for ValidateConnection failure for previously established remote sessions
                        // => TriggerSessionLogoff first and destroy RemoteSessionInfo afterwards, in order to configure
                        // session state to destroyed instead of disconnected for the MCS-based scenario, where logoff of
                        // brokered remote session is trigger immediately after received (x-1) BrokeredRemoteSessionTicket
                        SessionParametersSetSessionState(Ica.Session_State.eSessionState_Destroyed);
                        // Following the existing note, the state is set to Destroyed before logoff
                        // is triggered, and the remote session info is destroyed only afterwards.
                        // The protocol is then cleared and Destroyed is set again.
                        TriggerSessionLogoff();
                        SessionParametersDestroyRemoteSessionInfo();
                        SessionParametersSetProtocol(Ica.Protocol.IcaNoProtocol);
                        SessionParametersSetSessionState(Ica.Session_State.eSessionState_Destroyed);

                        throw new PorticaException("Brokered UserSid is different from (logged on) UserSid");
                    }
                    trace.Log(FunctionTraceLevel.INFO, "Brokered UserSid is the same as (logged on) UserSid => allow session");

                    // When the license check fails, _lastIsReconnect from the earlier validation
                    // decides the outcome: true keeps the existing session and disconnects it,
                    // false destroys the session and logs it off.
                    if ((int)_lastLicenseResult != (int)LicenseCheckoutResult.LicenseCheckoutSuccess)
                    {
                        DisplayCancelReasonModalDialogToUser(ModalDialogTopic.FailureToCheckOutLicense, DisplayCancelReasonModalDialogTimeout, _lastLicenseMessage, _lastLicenseMessageTitle);

                        SessionParametersDestroyRemoteSessionInfo();
                        SessionParametersSetProtocol(Ica.Protocol.IcaNoProtocol);
                        if (_lastIsReconnect == true)
                        {
                            // Perform predicate 2.1 as documented in CheckDiagramAndReqs_v1_01.vsd :
                            // => 2.1.- RA session deny and keep existing session going:
                            //       => SESSIONEVENTTYPE= Disconnect
                            trace.Log("Previous ValidationResult IsReconnect was true => existing session => disconnect");
                            SessionParametersSetSessionState(Ica.Session_State.eSessionState_Disconnected);
                            // Feature usage flag keys are copied under the session key before the
                            // disconnect notification and deleted after it, so they exist only
                            // while the broker handles the disconnect.
                            this.CopyFeatureUsageFlagKeys(this.SessionId, this.SessionKey.ToString());
                            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(this.SessionKey, this.SessionId, StackControlCallback.SESSION_EVENT_REASON.SESSION_EVENT_REASON_NONE);
                            this.DeleteFeatureUsageFlagKeys();

                            throw new PorticaException("No license available");
                        }
                        // Else
                        trace.Log("Previous ValidationResult IsReconnect was false => new session => disconnect then logoff");
                        // Perform predicate 2.0 as documented in CheckDiagramAndReqs_v1_01.vsd :
                        // => 2.0:- RA session deny
                        this.SessionParametersSetSessionState(Ica.Session_State.eSessionState_Destroyed);
                        // For a new session the state is Destroyed before logoff; remote session
                        // info and protocol were already cleared above.
                        TriggerSessionLogoff();
                        throw new PorticaException("No license available");
                    }
                }
            }

            // A brokered ticket event that failed validation denies the session here. It uses the
            // same disconnect-or-logoff split on _lastIsReconnect as the license failure above.
            if (bBrokeredRemoteSession
                && (PorticaService.IsAgentOperationalModeBrokered
                && _lastRemoteSessionValidateConnectionStatus == RemoteSessionValidateConnectionStatus.CalledFromBrokeredTicketEventWithFailure))
            {
                ObrotroProvider.EventWriteErrorBrokeragentFailedToValidateConnection("Generic Exception");
                // A generic disconnect dialog with empty message and title is shown, after the
                // error event is written.
                DisplayCancelReasonModalDialogToUser(ModalDialogTopic.GenericRdpDisconnect, DisplayCancelReasonModalDialogTimeout, "", "");
                SessionParametersDestroyRemoteSessionInfo();
                SessionParametersSetProtocol(Ica.Protocol.IcaNoProtocol);
                if (_lastIsReconnect == true)
                {
                    // Perform predicate 2.1 as documented in CheckDiagramAndReqs_v1_01.vsd :
                    // => 2.1.- RA session deny and keep existing session going:
                    //       => SESSIONEVENTTYPE= Disconnect
                    trace.Log("Previous ValidationResult IsReconnect was true => existing session => disconnect");
                    // For an existing session the state becomes Disconnected instead of Destroyed,
                    // so the session keeps running.
                    SessionParametersSetSessionState(Ica.Session_State.eSessionState_Disconnected);
                    this.CopyFeatureUsageFlagKeys(this.SessionId, this.SessionKey.ToString());
                    Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(this.SessionKey, this.SessionId, StackControlCallback.SESSION_EVENT_REASON.SESSION_EVENT_REASON_NONE);
                    this.DeleteFeatureUsageFlagKeys();

                    throw new PorticaException("ValidateConnection failure");
                }
                // Else
                trace.Log("Previous ValidationResult IsReconnect was false => new session => disconnect then logoff");
                // Perform predicate 2.0 as documented in CheckDiagramAndReqs_v1_01.vsd :
                // => 2.0:- RA session deny
                this.SessionParametersSetSessionState(Ica.Session_State.eSessionState_Destroyed);
                // A new session is marked Destroyed and then logged off before the exception is
                // thrown.
                TriggerSessionLogoff();
                throw new PorticaException("ValidateConnection failure");
            }

            // Unbrokered direct connections in a mode other than standalone pass only if the user
            // is an administrator or a DirectAccessUsers member. A zero token handle is allowed by
            // default before either group is checked.
            if (!bBrokeredRemoteSession)
            {
                if (!PorticaService.IsAgentOperationalModeStandalone)
                {
                    // The checks run in order: zero token, then Administrators, then
                    // DirectAccessUsers. The first match allows the connection.
                    if (UserTokenHandle == IntPtr.Zero)
                    {
                        trace.Log(FunctionTraceLevel.DORQA, "User with UserSid: {0} (UserTokenHandle == IntPtr.Zero) is true => allow connection (by default)", UserSid);
                    }
                    else if (IsUserPartOfAdministratorsGroup(UserTokenHandle))
                    {
                        trace.Log(FunctionTraceLevel.INFO, "User with UserSid: {0} belongs to Administrators Group => allow connection", UserSid);
                    }
                    else if (IsUserPartOfDirectAccessUsersGroup(UserTokenHandle))
                    {
                        trace.Log(FunctionTraceLevel.INFO, "User with UserSid: {0} belongs to DirectAccessUsers Group => allow connection", UserSid);
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.INFO, "User with UserSid: {0} does not belong to DirectAccessUsers Group => deny connection", UserSid);

                        // A denied user gets an error event and a dialog. The reconnect argument,
                        // not _lastIsReconnect, then decides between disconnect and logoff.
                        ObrotroProvider.EventWriteErrorUnbrokeredRdpDisconnected(string.Empty);
                        DisplayCancelReasonModalDialogToUser(ModalDialogTopic.UserNotPartOfDirectAccessUsersGroup, DisplayCancelReasonModalDialogTimeout);

                        if (reconnect)
                        {
                            // Perform steps as for same user different remote session using RDP
                            // => destroy any remote session info which may be left behind (for backward compacity)
                            // => keep session running and disconnect - since user might have logged on from ICA client
                            this.SessionParametersDestroyRemoteSessionInfo();
                            // On reconnect the remote session info and protocol are cleared and
                            // the session is left Disconnected, so any other connection to it
                            // stays usable.
                            this.SessionParametersSetProtocol(Ica.Protocol.IcaNoProtocol);
                            this.SessionParametersSetSessionState(Ica.Session_State.eSessionState_Disconnected);
                            // The same copy, notify and delete sequence of flag keys is used as
                            // for the brokered disconnect cases.
                            this.CopyFeatureUsageFlagKeys(this.SessionId, this.SessionKey.ToString());
                            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(this.SessionKey, this.SessionId, StackControlCallback.SESSION_EVENT_REASON.SESSION_EVENT_REASON_NONE);
                            this.DeleteFeatureUsageFlagKeys();

                            throw new PorticaException("User does not belong to DirectAccessUsers Group");
                        }

                        // On a fresh logon, Destroyed is set before and after logoff, around the
                        // teardown of remote session info and protocol.
                        this.SessionParametersSetSessionState(Ica.Session_State.eSessionState_Destroyed);
                        this.TriggerSessionLogoff();
                        this.SessionParametersDestroyRemoteSessionInfo();
                        this.SessionParametersSetProtocol(Ica.Protocol.IcaNoProtocol);
                        this.SessionParametersSetSessionState(Ica.Session_State.eSessionState_Destroyed);

                        throw new PorticaException("User does not belong to DirectAccessUsers Group");
                    }
                }
            }

            // Reached only when the connection was allowed; all denials above leave by exception
            // without calling Exit.
            trace.Exit();
        }
        #endregion

        #region Generic_PostConsoleConnect
        //------------------------------------------------------------------------------
        // Function:      Win7MainFsm.Generic_PostConsoleConnect().
        //
        // Description:   Post-processing of a Physical Console connection.
        //
        // 
        // Arguments    : username - user who is logging in (got from NtlmCompletion Call)
        //                domain - user domain
        //                reconnect - if it is reconnect operation
        //
        // Notes        : 
        //------------------------------------------------------------------------------
        private void Generic_PostConsoleConnect(
            String  username,  // in  
            String  domain,    // in  
            Boolean reconnect)     // in
        {
            // This path applies no admission rules. Broker validation failures are logged, and
            // logon always continues.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            //NOTE: This needs to be done here because the session information (UserName and Domain) are only available during the Launch Session Event: Tracker.SetupForUser()
            this.SetUsernameDomainInConfigurationManager(username, domain);

            // Notify Universal Printing Manager of console logon
            Singleton<PrintManager>.Instance.NotifyConsoleLogon(this.UserSid);
            // Print and state managers are notified, and the console-ready event is set, before
            // broker validation.
            Singleton<PrintManager>.Instance.NotifyUserLogon(this.SessionId, this.UserTokenHandle);
            Singleton<StateManager>.Instance.NotifyConsoleLogon(this.UserSid);//MFPC 190491 -- Notify the XBox StateMgr user has logged on so we can alert the host in case TWAIN use is detected
            // The console session ready event is set here, before broker validation and before any
            // session parameters are published.
            Singleton<SessionManager>.Instance.SetConsoleSessionReadyEvent();

            //---------------------------------
            // Pre-Processing Brokering Section.
            // BrokerAgent Validate Connection.
            StackControlCallback.ConnectionDetails2 SESEvent = BuildConsoleConnectionDetails();
            // If validation throws, valres stays as constructed and _appProtectionData is not
            // updated.
            StackControlCallback.ValidationResult4 valres = new StackControlCallback.ValidationResult4();

            try
            {
                // A successful validation supplies app protection data and possibly a replacement
                // session key, used below.
                valres = Singleton<BrokerAgentFacade>.Instance.BrokerAgentValidateConnection(SESEvent);
                this._appProtectionData = valres.AppProtectionData;
            }
            catch (COMException e)
            {
                trace.Except(e);
                // Both COM error branches only log and let the console logon proceed; the specific
                // HRESULT is just labelled a deny in the log.
                if (e.ErrorCode == -2147446773)
                {
                    trace.Log(FunctionTraceLevel.DORQA, "BrokerAgent ValidateConnection failed with deny (HRESULT: E_EXCHANGE_FAILED) => console session => do nothing and allow logon");
                }
                else
                {
                    trace.Log(FunctionTraceLevel.DORQA, "BrokerAgent ValidateConnection failed with HRESULT: 0x{0} => console session => do nothing and allow logon", e.ErrorCode.ToString("X8"));
                }
            }
            catch (Exception e)
            {
                // Any other exception is logged and ignored; the console logon still proceeds.
                trace.Except(e);
                trace.Log(FunctionTraceLevel.DORQA, "BrokerAgent ValidateConnection failed with generic exception " + " => console session => do nothing and allow logon");
            }

            // The key override comes before the session key is published and before the broker
            // notifications, so both use the broker-supplied key.
            if (valres.SessionKey != ZeroGuid)
            {
                trace.Log(FunctionTraceLevel.INFO, "After BrokerAgent ValidateConnection SessionKey override => previous SessionKey: {0} new SessionKey: {1}", SessionKey, valres.SessionKey);
                SessionKey = valres.SessionKey;
            }
            else if (!PorticaService.IsAutoListenDebugModeSelected)
            {
                // The warning is suppressed in auto-listen debug mode; the current SessionKey
                // remains in use.
                trace.Log(FunctionTraceLevel.DORQA, "BrokerAgent ValidateConnection failed to return valid SessionKey => SessionKey override not done");
            }

            //---------------------------------------
            // Publishing Connection and Session User Info Section.
            // Needed for user applications detection (MSRC app refresh an issue).
            this.SessionParametersSetSessionKey();
            // The console protocol and Connected state are published, followed by user and console
            // info.
            this.SessionParametersSetProtocol(Ica.Protocol.IcaConsoleProtocol);
            this.SessionParametersSetSessionState(Ica.Session_State.eSessionState_Connected);
            this.SessionParametersSetUserInfo();
            this.SessionParametersSetConsoleInfo();
            if (!reconnect)
            {
                // The logon time is published only for a fresh console logon.
                this.SessionParametersSetUserLogonTime();
            }

            if (reconnect)
            {
                // A reconnect sends only NotifyReconnect. A fresh logon sends NotifyLogon followed
                // by NotifyLogonComplete.
                Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(this.SessionKey, this.SessionId);
            }
            else
            {
                Singleton<BrokerAgentFacade>.Instance.NotifyLogon(this.SessionKey, this.SessionId);
                Singleton<BrokerAgentFacade>.Instance.NotifyLogonComplete(this.SessionKey, this.SessionId);
            }

            // This is the single exit; nothing in this method throws on purpose.
            trace.Exit();
        }
        #endregion
        #endregion
    }
}
