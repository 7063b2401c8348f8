/*
 * Manages the credentials and single sign-on work for one session of the state machine, and clears
 * per-session registry and session-parameter data. Credentials are moved out of the locked session
 * singleton into _clientCredentials, and the Valid* properties gate every use of them.
 * VerifyClientCredentials records a LogonUser status and SID, and ValidateEnforceAutoLogon later
 * reads that status, so the verify step must run first. The Send* methods wrap the credential data
 * in messages and pass them through the CommunicationChannelsFacade to whichever authenticator
 * channel is registered for the session. Session parameters are wiped and rewritten, and some
 * values can be carried across the wipe in private fields.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Reflection;
using System.Collections.Generic;
using Obrotro.Utils.Diagnostics;
using Obrotro.GroupPolicy.Accessors;
using Obrotro.Ica;
using Obrotro.Portica.Interop;
using Obrotro.Portica.Base;
using Obrotro.Utils.Advapi32;
using Obrotro.Utils.Kernel32;
using Microsoft.Win32;

namespace Obrotro.Portica
{
    internal abstract partial class WinBaseFsm : FsmActiveFsm, IDisposable
    {
        /// <summary>
        /// Deletes the Telemetry and OptionalTelemetry subkeys under this session's key, then
        /// deletes the session key itself if nothing is left in it. All three steps share one try
        /// block, so an exception in an early step is logged by ft.Except, swallowed, and stops the
        /// later steps. Existence is tested through Registry.LocalMachine, while deletion goes
        /// through a handle opened on the 64-bit registry view.
        /// </summary>
        protected void DeleteFeatureUsageFlagKeys()
        {
            // Every method here follows the same trace pattern: Enter at the start and Exit before
            // leaving; in this method the finally block makes Exit run on the exception path too.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Per-session key path. For SessionId 3 this is SOFTWARE\Obrotro\Ica\Session\3, and
            // the subkeys are ...\3\Telemetry and ...\3\OptionalTelemetry.
            string keyPath = "SOFTWARE\\Obrotro\\Ica\\Session\\" + SessionId.ToString();
            try
            {
                //Deletion of Registry Keys for Telemetry Feature Usage Flags
                string ctxFufTelemetryKey = keyPath + "\\Telemetry";
                string ctxFufOptionalTelemetryKey = keyPath + "\\OptionalTelemetry";
                ft.Log(FunctionTraceLevel.Detailed, "ctxFufTelemetryKey Key: {0}\\{1}", Registry.LocalMachine.ToString(), ctxFufTelemetryKey);
                using (RegistryKey installKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // The key is opened read-only just to test whether it exists.
                    // DeleteSubKeyTree(string) throws when the subkey is missing, and that
                    // exception would skip the remaining cleanup steps.
                    using (var key = Registry.LocalMachine.OpenSubKey(ctxFufTelemetryKey))
                    {
                        if (key != null)
                        {
                            // The probe handle is closed before the tree it points into is
                            // deleted.
                            key.Close();
                            installKey.DeleteSubKeyTree(ctxFufTelemetryKey);
                            ft.Log(FunctionTraceLevel.Detailed, "CtxFuf telemetry registry keys deleted");
                        }
                        else
                        {
                            ft.Log(FunctionTraceLevel.Detailed, "CtxFuf telemetry registry keys not found");
                        }
                    } 
                    installKey.Close();
                }

                ft.Log(FunctionTraceLevel.Detailed, "ctxFufTelemetryKey Key: {0}\\{1}", Registry.LocalMachine.ToString(), ctxFufOptionalTelemetryKey);
                using (RegistryKey installKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // The optional-telemetry subkey gets the same probe-then-delete treatment as
                    // the telemetry subkey above.
                    using (var key = Registry.LocalMachine.OpenSubKey(ctxFufOptionalTelemetryKey))
                    {
                        if (key != null)
                        {
                            key.Close();
                            installKey.DeleteSubKeyTree(ctxFufOptionalTelemetryKey);
                            ft.Log(FunctionTraceLevel.Detailed, "CtxFuf telemetry registry keys deleted");
                        }
                        else
                        {
                            ft.Log(FunctionTraceLevel.Detailed, "CtxFuf telemetry registry keys not found");
                        }
                        installKey.Close();
                    }
                }

                // Deletin of Registry Keys for Feature Usage Flags
                using (RegistryKey installKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // Starts as true so the session key is kept unless it is shown to be empty.
                    bool isKeyRequired = true;
                    using (var key = Registry.LocalMachine.OpenSubKey(keyPath))
                    {
                        // The key counts as empty only when it has no subkeys and no values. For
                        // example, once both telemetry subkeys are removed and no values remain,
                        // SubKeyCount and ValueCount are both 0 and the key is deleted.
                        if (key.SubKeyCount == 0 && key.ValueCount == 0)
                        {
                            isKeyRequired = false;
                        }
                        key.Close();
                    }
                    if (!isKeyRequired)
                    {
                        // DeleteSubKey removes only this one key, not a tree. The emptiness check
                        // above means it has no subkeys at this point.
                        installKey.DeleteSubKey(keyPath);
                    }
                    installKey.Close();
                }
            }
            catch(Exception ex)
            {
                // The exception is logged and not rethrown, so a caller cannot tell whether the
                // cleanup finished or stopped partway.
                ft.Except(ex);
            }
            finally
            {
                ft.Exit();
            }
        }

        /// <summary>
        /// Wipes every session parameter except the session key, then writes back the session key
        /// and user info. When PersistentAcrossDisconnect is on, six extra parameters are read into
        /// fields before the wipe and written back after it, so they survive. The Get call must
        /// come before SessionParametersDestroyAllExceptSessionKey, or the wiped values would be
        /// read.
        /// </summary>
        protected void SessionParametersDestroyRemoteConsoleInfo()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            ft.Log(FunctionTraceLevel.Detailed, "SessionId: {0} SessionKey: {1}", SessionId, SessionKey);

            if (PorticaService.SessionParametersPersistentAcrossDisconnect)
            {
                SessionParametersGetPersistentAcrossDisconnectAdditionalParameters();
            }

            SessionParametersDestroyAllExceptSessionKey();
            SessionParametersSetSessionKey();
            SessionParametersSetUserInfo();
            
            // Writes back the values captured by the Get call earlier in this method.
            if (PorticaService.SessionParametersPersistentAcrossDisconnect)
            {
                SessionParametersSetPersistentAcrossDisconnectAdditionalParameters();
            }
            ft.Exit();
        }

        /// <summary>
        /// Same wipe-and-restore sequence as the remote-console variant, but nothing is carried
        /// across the wipe.
        /// </summary>
        protected void SessionParametersDestroyConsoleInfo()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            ft.Log(FunctionTraceLevel.Detailed, "SessionId: {0} SessionKey: {1}", SessionId, SessionKey);

            SessionParametersDestroyAllExceptSessionKey();
            SessionParametersSetSessionKey();
            SessionParametersSetUserInfo();

            ft.Exit();
        }

        /// <summary>
        /// Same sequence as SessionParametersDestroyConsoleInfo, used for a remote session.
        /// </summary>
        protected void SessionParametersDestroyRemoteSessionInfo()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            ft.Log(FunctionTraceLevel.Detailed, "SessionId: {0} SessionKey: {1}", SessionId, SessionKey);

            SessionParametersDestroyAllExceptSessionKey();
            SessionParametersSetSessionKey();
            SessionParametersSetUserInfo();

            ft.Exit();
        }

        /// <summary>
        /// Copies six parameters for this SessionId from a SessionParametersAccessors into private
        /// fields, ready for the matching Set method. The assignments run one after another, so an
        /// exception partway leaves the earlier fields updated and the later ones holding their
        /// previous values.
        /// </summary>
        protected void SessionParametersGetPersistentAcrossDisconnectAdditionalParameters()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            ft.Log(FunctionTraceLevel.Detailed, "SessionId: {0} SessionKey: {1}", SessionId, SessionKey);
            try
            {
                using (SessionParametersAccessors sessionParametersAccessors = new SessionParametersAccessors(SessionId))
                {
                    _sessionParameterInitialProgram = sessionParametersAccessors.InitialProgram;
                    _sessionParameterUserLogonTime = sessionParametersAccessors.UserLogonTime;
                    _sessionParameterIsAnonymousSession = sessionParametersAccessors.IsAnonymousSession;
                    _sessionParameterAppNames = sessionParametersAccessors.AppNames;
                    _sessionParameterAppState = sessionParametersAccessors.AppState;
                    _sessionParameterAppStateChangeTime = sessionParametersAccessors.AppStateChangeTime;
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }
            ft.Exit();
        }

        /// <summary>
        /// Writes the six captured fields back through PolicyWriter.SetSetting. Each call is keyed
        /// by the accessor type, SessionId, and a setting name matching the accessor property read
        /// in the Get method. An exception stops the remaining writes and is only logged.
        /// </summary>
        protected void SessionParametersSetPersistentAcrossDisconnectAdditionalParameters()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            ft.Log(FunctionTraceLevel.Detailed, "SessionId: {0} SessionKey: {1}", SessionId, SessionKey);
            try
            {
                PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "InitialProgram", _sessionParameterInitialProgram);
                PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "UserLogonTime", _sessionParameterUserLogonTime);
                PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "IsAnonymousSession", _sessionParameterIsAnonymousSession);
                PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "AppNames", _sessionParameterAppNames);
                PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "AppState", _sessionParameterAppState);
                PolicyWriter.SetSetting(typeof(SessionParametersAccessors), SessionId, "AppStateChangeTime", _sessionParameterAppStateChangeTime);
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }
            ft.Exit();
        }

        /// <summary>
        /// Returns null when no credentials are currently owned.
        /// </summary>
        protected string Ticket { get { return _clientCredentials != null ? _clientCredentials.Ticket : null; } }

        protected string TicketType { get { return _clientCredentials != null ? _clientCredentials.TicketType : null; } }

        /// <summary>
        /// Moves the credentials held by the session singleton into _clientCredentials while
        /// holding its lock; disposing the LockedItem at the end of the using block releases the
        /// lock. If no session object is available, the field is left unchanged.
        /// </summary>
        protected void TakeOwnershipOfCredentials()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            using (LockedItem<IcaSession> lockedIcaSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                if (lockedIcaSession != null && lockedIcaSession.Item != null)
                {
                    _clientCredentials = lockedIcaSession.Item.TakeOwnershipOfCredentials();
                }
                else
                {
                    ft.Log(FunctionTraceLevel.Detailed, "Unable to retrieve IcaSession object (expected) => unable to take ownership of credentials");
                }
            }
            ft.Exit();
        }

        /// <summary>
        /// Hands _clientCredentials back to the session object by reference, then clears the field
        /// whatever the callee did with the reference. If no session object exists, the field is
        /// kept, so the credentials stay owned here.
        /// </summary>
        protected void GiveOwnershipOfCredentials()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            using (LockedItem<IcaSession> lockedIcaSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                if (lockedIcaSession != null && lockedIcaSession.Item != null)
                {
                    lockedIcaSession.Item.GiveupOwnershipOfCredentials(ref _clientCredentials);
                    _clientCredentials = null;
                }
                else
                {
                    ft.Log(FunctionTraceLevel.Detailed, "Unable to retrieve IcaSession object (expected) => unable to give back ownership of credentials");
                }
            }
            ft.Exit();
        }
        
        /// <summary>
        /// Replaces _clientCredentials with a new object that carries only the given ticket. The
        /// log records only whether a ticket was supplied, not its value.
        /// </summary>
        protected void TakeOwnershipOfBrokeredRemoteSessionCredentials(string ticket)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            ft.Log(FunctionTraceLevel.Trivial, "Ticket provided: {0}", !string.IsNullOrEmpty(ticket));
            _clientCredentials = new ClientCredentials();
            _clientCredentials.Ticket = ticket;
            ft.Exit();
        }

        /// <summary>
        /// Disposes the owned credentials and clears the field. When the field is already null,
        /// this does nothing.
        /// </summary>
        protected void ClearCredentials()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            if(_clientCredentials != null)
            {
                _clientCredentials.Dispose();
                _clientCredentials = null;
            }
            ft.Exit();
        }

        /// <summary>
        /// Only drops the reference to the Rcg authentication data; no dispose call is made on it.
        /// </summary>
        protected void ClearRcgCredentials()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            if (_rcgAuthenticationInfo != null)
            {
                _rcgAuthenticationInfo = null;
            }
            ft.Exit();
        }

        /// <summary>
        /// The base validity test: credentials must be owned and report Valid(). The typed variants
        /// below add a credential-type check on top of it.
        /// </summary>
        protected bool ValidCredentials { get { return _clientCredentials != null && _clientCredentials.Valid(); } }

        protected bool ValidDefaultCredentials { get { return ValidCredentials && _clientCredentials.IsDefaultCredentialsType; } }

        protected bool ValidAADCredentials { get { return ValidCredentials && _clientCredentials.IsAADCredentialsType; } }

        /// <summary>
        /// Rcg data counts as valid when the array exists and has at least one element.
        /// </summary>
        protected bool ValidRcgCredentials { get { return _rcgAuthenticationInfo != null && _rcgAuthenticationInfo.Length > 0; } }

        protected bool ValidOtherCredentials { get { return ValidCredentials && _clientCredentials.IsOtherCredentialsType; } }

        /// <summary>
        /// Exposes the owned credential object itself, or null when none is owned.
        /// </summary>
        protected ClientCredentials Credentials { get { return _clientCredentials; } }

        /// <summary>
        /// Asks the facade whether an authenticator channel is registered for this SessionId, and
        /// logs the answer before returning it.
        /// </summary>
        public bool AuthenticatorIsRegistered
        {
            get
            {
                FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
                bool bIsRegistered = false;
                bIsRegistered = Singleton<CommunicationChannelsFacade>.Instance.AuthenticatorIsRegistered(SessionId);
                if (bIsRegistered)
                {
                    ft.Log("Authenticator is registered for sessionId: {0}", SessionId);
                }
                else
                {
                    ft.Log("Authenticator is not registered for sessionId: {0}", SessionId);
                }
                ft.Exit();
                return bIsRegistered;
            }
        }

        /// <summary>
        /// Registration check for the smart-card authenticator channel of this session, with the
        /// same pattern as AuthenticatorIsRegistered.
        /// </summary>
        public bool SCardAuthenticatorIsRegistered
        {
            get
            {
                FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
                bool bIsRegistered = false;
                bIsRegistered = Singleton<CommunicationChannelsFacade>.Instance.SCardAuthenticatorIsRegistered(SessionId);
                if (bIsRegistered)
                {
                    ft.Log("SCardAuthenticator is registered for sessionId: {0}", SessionId);
                }
                else
                {
                    ft.Log("SCardAuthenticator is not registered for sessionId: {0}", SessionId);
                }
                ft.Exit();
                return bIsRegistered;
            }
        }

        /// <summary>
        /// Registration check for the AAD authenticator channel of this session.
        /// </summary>
        public bool AADAuthenticatorIsRegistered
        {
            get
            {
                FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
                bool bIsRegistered = false;
                bIsRegistered = Singleton<CommunicationChannelsFacade>.Instance.AADAuthenticatorIsRegistered(SessionId);
                if (bIsRegistered)
                {
                    ft.Log("AADAuthenticator is registered for sessionId: {0}", SessionId);
                }
                else
                {
                    ft.Log("AADAuthenticator is not registered for sessionId: {0}", SessionId);
                }
                ft.Exit();
                return bIsRegistered;
            }
        }

        public bool AppProtectionSvcIsRegistered
        {
            get
            {
                FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
                bool bIsRegistered = false;
                // Unlike the per-session checks, this one always queries session 0, not SessionId.
                bIsRegistered = Singleton<CommunicationChannelsFacade>.Instance.AppProtectionSvcIsRegistered(0);
                if (bIsRegistered)
                {
                    ft.Log("AppProtection service is registered for sessionId: {0}", 0);
                }
                else
                {
                    ft.Log("AppProtection service is not registered for sessionId: {0}", 0);
                }
                ft.Exit();
                return bIsRegistered;
            }
        }

        public bool RcgSvcIsRegistered
        {
            get
            {
                FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
                // Also queries session 0 rather than this session's id.
                bool bIsRegistered = Singleton<CommunicationChannelsFacade>.Instance.RcgSvcIsRegistered(0);
                if (bIsRegistered)
                {
                    ft.Log("RcgSvc is registered for sessionId: 0");
                }
                else
                {
                    ft.Log("RcgSvc is not registered for sessionId: 0");
                }
                ft.Exit();
                return bIsRegistered;
            }
        }

        /// <summary>
        /// For credentials of the default or other type, builds a message from the user name,
        /// domain, credential type and password bytes, and sends it to the authenticator channel if
        /// one is registered. Otherwise the attempt is logged and nothing is sent.
        /// </summary>
        public void SendSSOnCredentials()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (ValidDefaultCredentials || ValidOtherCredentials)
            {
                string userName = _clientCredentials.UserName;
                string domain = _clientCredentials.DomainName;
                string credsType = _clientCredentials.CredentialsType;
                // PassSize is cast to int and sets how many bytes are copied out of the unmanaged
                // PassData. For example, a PassSize of 32 gives a 32-byte managed array.
                int size = (int)_clientCredentials.PassSize;
                byte[] pass = new byte[size];
                Marshal.Copy(_clientCredentials.PassData, pass, 0, size);

                MsgSSOnCredentials msgSSOnCredentials = new MsgSSOnCredentials(userName, domain, credsType, pass);

                // Registration is checked again at send time. The message is built even when it
                // ends up not being sent.
                if (Singleton<CommunicationChannelsFacade>.Instance.AuthenticatorIsRegistered(SessionId))
                {
                    Singleton<CommunicationChannelsFacade>.Instance.AuthenticatorSendMessage(SessionId, msgSSOnCredentials);
                }
                else
                {
                    ft.Log(FunctionTraceLevel.Normal, "Authenticator is not registered for sessionId: {0}", SessionId);
                }
            }
            else
            {
                ft.Log(FunctionTraceLevel.Normal, "No valid credentials available => do nothing (SSOn will fail)");
            }
            ft.Exit();
        }

        /// <summary>
        /// Sends only the password bytes, through the smart-card authenticator channel. It requires
        /// credentials of the default type; the other type is not accepted here.
        /// </summary>
        public void SendSSOnSCardCredentials()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (ValidDefaultCredentials)
            {
                int size = (int)_clientCredentials.PassSize;
                byte[] pass = new byte[size];
                Marshal.Copy(_clientCredentials.PassData, pass, 0, size);

                MsgSSOnSCardCredentials msgSSOnCredentials = new MsgSSOnSCardCredentials( pass);

                if (Singleton<CommunicationChannelsFacade>.Instance.SCardAuthenticatorIsRegistered(SessionId))
                {
                    Singleton<CommunicationChannelsFacade>.Instance.SCardAuthenticatorSendMessage(SessionId, msgSSOnCredentials);
                }
                else
                {
                    ft.Log(FunctionTraceLevel.Normal, "SCardAuthenticator is not registered for sessionId: {0}", SessionId);
                }
            }
            else
            {
                ft.Log(FunctionTraceLevel.Normal, "No valid credentials available => do nothing (SSOn will fail)");
            }
            ft.Exit();
        }

        /// <summary>
        /// Sends the AAD logon bytes together with the session's CorrelationId as the client
        /// activity id. After a successful send to a registered AAD authenticator, it sets feature
        /// usage flag 28 for the session.
        /// </summary>
        public void SendSSOnAADCredentials()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (ValidAADCredentials)
            {
                byte[] logonTicket = _clientCredentials.AADLogonTicket;
                Guid clientActivityId;
                // The session lock is held only while the correlation id is read.
                using (LockedItem<IcaSession> lockedIcaSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                    clientActivityId = lockedIcaSession.Item.ClientConfig.CorrelationId;

                MsgSSOnAADCredentials msgSSOnCredentials = new MsgSSOnAADCredentials(logonTicket, clientActivityId);

                if (Singleton<CommunicationChannelsFacade>.Instance.AADAuthenticatorIsRegistered(SessionId))
                {
                    Singleton<CommunicationChannelsFacade>.Instance.AADAuthenticatorSendMessage(SessionId, msgSSOnCredentials);
                    CtxFuf.CtxFufSetFeatureUsageFlag((uint)SessionId, 28u);
                }
                else
                {
                    ft.Log(FunctionTraceLevel.Normal, "AADAuthenticator is not registered for sessionId: {0}", SessionId);
                }
            }
            else
            {
                ft.Log(FunctionTraceLevel.Normal, "No valid AAD credentials available => do nothing (SSOn will fail)");
            }
            ft.Exit();
        }

        /// <summary>
        /// Builds an Rcg message from SessionId and RcgAuthenticationInfo and sends it on the
        /// general authenticator channel, then sets feature usage flag 27. Any exception is logged
        /// and swallowed.
        /// </summary>
        public void SendSSOnRcgCredentials()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            try
            {
                MsgSSOnRcgCredentials msgSSOnRcgCredentials = new MsgSSOnRcgCredentials(SessionId, RcgAuthenticationInfo);

                if (Singleton<CommunicationChannelsFacade>.Instance.AuthenticatorIsRegistered(SessionId))
                {
                    Singleton<CommunicationChannelsFacade>.Instance.AuthenticatorSendMessage(SessionId, msgSSOnRcgCredentials);
                    CtxFuf.CtxFufSetFeatureUsageFlag((uint)SessionId, 27u);
                }
                else
                {
                    ft.Log(FunctionTraceLevel.Normal, "Authenticator is not registered for sessionId: {0}", SessionId);
                }
            }
            catch(Exception ex)
            {
                ft.Except(ex);
            }
            ft.Exit();
        }

        /// <summary>
        /// Reads IsRcgSSOn from the client config under the session lock. When it is set, the Rcg
        /// credentials may be sent, and they are cleared afterwards whether or not they were sent.
        /// When it is not set, valid Rcg credentials are kept and a log line is written.
        /// </summary>
        public void ProcessRcgCredentialsImmediately()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            try
            {
                bool bIsRcgSSOn = false;
                using (Obrotro.Portica.Base.LockedItem<IcaSession> lockedIcaSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    bIsRcgSSOn = lockedIcaSession.Item.ClientConfig.IsRcgSSOn;
                }

                if (bIsRcgSSOn)
                {
                    bool bAcrEnabled = false;
                    bool bAcrConnection = false;
                    bool bAcrRequiresReauthentication = false;
                    RetrieveAcrDecisionBooleans(out bAcrEnabled, out bAcrConnection, out bAcrRequiresReauthentication);
                    // This condition reduces to "not an ACR connection, or no reauthentication
                    // required". The send is skipped only when both bAcrConnection and
                    // bAcrRequiresReauthentication are true.
                    if ((!bAcrConnection) ||
                       (bAcrConnection && (!bAcrRequiresReauthentication)))
                    {
                        // Both policy checks must return false. If the user must always be
                        // prompted, or the lock is kept on reconnect, nothing is sent.
                        if ((AlwaysPromptForCredentials() == false) &&
                           (KeepLockOnReconnect() == false))
                        {
                            SendSSOnRcgCredentials();
                        }
                    }
                    // Runs whatever the send decision was, so the Rcg data is not kept for a later
                    // call.
                    ClearRcgCredentials();
                }
                else if ((!bIsRcgSSOn) && ValidRcgCredentials)
                {
                    ft.Log(FunctionTraceLevel.Normal, "RCG Credentials are valid but IsRcgSSOn is false => do not send RCG Credentials");
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }
            ft.Exit();
        }

        /// <summary>
        /// Tests the owned credentials with an interactive LogonUser call and records the outcome
        /// for ValidateEnforceAutoLogon. Success stores CallLogonUserSucceeded and the user's SID
        /// string. A LogonUser failure or any exception stores CallLogonUserFailed and an empty
        /// SID. Unusable credentials, or a password that cannot be read, store NotCalled and an
        /// empty SID.
        /// </summary>
        protected void VerifyClientCredentials()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            IntPtr userToken = IntPtr.Zero;

            // This logs the user and domain only when credentials are owned and of the default
            // type.
            if (_clientCredentials != null && _clientCredentials.IsDefaultCredentialsType)
            {
                ft.Log(FunctionTraceLevel.Diagnostic, "_clientCredentials.UserName {0}, _clientCredentials.DomainName {1}", 
                    _clientCredentials.UserName, _clientCredentials.DomainName);
            }

            try
            {
                if ((ValidDefaultCredentials) &&
                    (!string.IsNullOrEmpty(_clientCredentials.UserName)) &&
                    ((!string.IsNullOrEmpty(_clientCredentials.DomainName)) || _clientCredentials.UserName.Contains("@")))
                {
                    // The cleartext password is written into an unmanaged buffer, and
                    // SecureZeroMem is set on it before the password is fetched.
                    using (UnmanagedBuffer password = new UnmanagedBuffer(528u, MethodInfo.GetCurrentMethod()))
                    {
                        password.SecureZeroMem = true;
                        if (_clientCredentials.GetClearTextPassword(password))
                        {
                            // On success, LogonUser fills userToken, which the finally block below
                            // closes.
                            if (!Advapi32.LogonUser(_clientCredentials.UserName, _clientCredentials.DomainName,
                               password.Address, (int)NATIVE_AUTH.LOGON32_LOGON_INTERACTIVE, (int)NATIVE_AUTH.LOGON32_PROVIDER_DEFAULT, ref userToken))
                            {
                                ft.Log(FunctionTraceLevel.Normal, "LogonUser failed with last error: {0}", Marshal.GetLastWin32Error());
                                _lastClientCredentialsLogonUserStatus = ClientCredentialsLogonUserStatus.CallLogonUserFailed;
                                _lastClientCredentialsLogonUserSid = String.Empty;
                            }
                            else
                            {
                                _lastClientCredentialsLogonUserStatus = ClientCredentialsLogonUserStatus.CallLogonUserSucceeded;
                                // The SID string is taken from the identity built on the new logon
                                // token.
                                using (WindowsIdentity wi = new WindowsIdentity(userToken))
                                {
                                    _lastClientCredentialsLogonUserSid = wi.User.ToString();
                                }
                            }
                        }
                        else
                        {
                            ft.Log(FunctionTraceLevel.Normal, "ClientCredentials are valid but could not be retrieved");
                            _lastClientCredentialsLogonUserStatus = ClientCredentialsLogonUserStatus.NotCalled;
                            _lastClientCredentialsLogonUserSid = String.Empty;
                        }
                    }
                }
                else
                {
                    ft.Log(FunctionTraceLevel.Detailed, "ClientCredentials are empty or invalid and cannot be verified");
                    _lastClientCredentialsLogonUserStatus = ClientCredentialsLogonUserStatus.NotCalled;
                    _lastClientCredentialsLogonUserSid = String.Empty;
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
                _lastClientCredentialsLogonUserStatus = ClientCredentialsLogonUserStatus.CallLogonUserFailed;
                _lastClientCredentialsLogonUserSid = String.Empty;
            }
            finally
            {
                // Runs on every path, including exceptions, so a token from a successful logon is
                // closed.
                if (userToken != IntPtr.Zero)
                    Kernel32.CloseHandle(userToken);

                ft.Exit();
            }

        }

        /// <summary>
        /// Registration check for the logon keyboard-layout channel of this session.
        /// </summary>
        public bool LogonUIKbLayoutIsRegistered
        {
            get
            {
                FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
                bool bIsRegistered = false;
                bIsRegistered = Singleton<CommunicationChannelsFacade>.Instance.LogonUIKbLayoutIsRegistered(SessionId);
                if (bIsRegistered)
                {
                    ft.Log("LogonUIKbLayout is registered for sessionId: {0}", SessionId);
                }
                else
                {
                    ft.Log("LogonUIKbLayout is not registered for sessionId: {0}", SessionId);
                }
                ft.Exit();
                return bIsRegistered;
            }
        }

        /// <summary>
        /// Sends the client's input locale and keyboard layout to the logon keyboard-layout
        /// channel. It returns early when the feature is off or both values are 0. There is no
        /// finally block, so each early return calls Exit itself.
        /// </summary>
        public void SendLogonKeyboardLayout()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (!PorticaService.LogonUISetKeyboardLayoutEnabled)
            {
                ft.Exit();
                return;
            }

            uint userInputLocale = 0;
            uint userKeyboardLayout = 0;
            using (Obrotro.Portica.Base.LockedItem<IcaSession> lockedIcaSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                userInputLocale = lockedIcaSession.Item.ClientConfig.InputLocale;
                userKeyboardLayout = lockedIcaSession.Item.ClientConfig.KeyboardLayout;
            }

            // The message is skipped only when both values are 0. A zero locale with a nonzero
            // layout is still sent.
            if ((userInputLocale == 0) && (userKeyboardLayout == 0))
            {
                ft.Log("Bot inputLocale and keyboardLayout are 0 for sessionId: {0} ignore", SessionId);
                ft.Exit();
                return;
            }
            // The message is built before the channel registration is checked.
            MsgLogonKeyboardLayout msgLogonKeyboardLayout = new MsgLogonKeyboardLayout(userInputLocale, userKeyboardLayout);


            if (Singleton<CommunicationChannelsFacade>.Instance.LogonUIKbLayoutIsRegistered(SessionId))
            {
                Singleton<CommunicationChannelsFacade>.Instance.LogonUIKbLayoutSendMessage(SessionId, msgLogonKeyboardLayout);
            }
            else
            {
                ft.Log(FunctionTraceLevel.Normal, "LogonUIKbLayout CPF is not registered for sessionId: {0}", SessionId);
            }

            ft.Exit();
        }

        /// <summary>
        /// Enforcement applies only when EnforceAutoLogon is on and none of these hold: smart card,
        /// broker HA mode, a third-party credential provider, or standalone mode. In that case the
        /// result is true only if the last LogonUser call succeeded; every other case returns true.
        /// For example, with enforcement on, the other flags off, and a status of NotCalled, the
        /// result is false.
        /// </summary>
        protected bool ValidateEnforceAutoLogon()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool bValidateResult = false;
            try
            {
                ICASettingsAccessors icaSettingsAccessors = new ICASettingsAccessors(LockSetting.Local, CacheSetting.BypassOnCacheFailure);
                bool enforceAutoLogon = icaSettingsAccessors.EnforceAutoLogon;
                bool isSmartCard = Singleton<HotCache>.Instance.IsSmartCard;
                bool isBrokerAgentHAModeEnabled = Singleton<BrokerAgentFacade>.Instance.IsHighAvailabilityModeEnabled;
                bool has3rdPartyCredentialProviderInstalled = EnforceAutoLogonHelper.Has3rdPartyCredentialProviderInstalled;
                bool isAgentOperationalModeStandalone = PorticaService.IsAgentOperationalModeStandalone;

                ft.Log(FunctionTraceLevel.Detailed, "EnforceAutoLogon: {0} IsSmartCard: {1} HighAvailabilityModeEnabled: {2} Has3rdPartyCredentialProviderInstalled: {3} AgentOperationalModeStandalone: {4} LastClientCredentialsLogonUserStatus: {5}", enforceAutoLogon, isSmartCard, isBrokerAgentHAModeEnabled, has3rdPartyCredentialProviderInstalled, isAgentOperationalModeStandalone, _lastClientCredentialsLogonUserStatus);
                if(enforceAutoLogon && !isSmartCard && !isBrokerAgentHAModeEnabled && !has3rdPartyCredentialProviderInstalled && !isAgentOperationalModeStandalone)
                {
                    // Depends on VerifyClientCredentials having run earlier; otherwise the status
                    // left from before is used.
                    bValidateResult = (_lastClientCredentialsLogonUserStatus == ClientCredentialsLogonUserStatus.CallLogonUserSucceeded) ? true : false;
                }
                else
                {
                    bValidateResult = true; // fallback to pass validation, to ensure logon
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
                // An exception while reading the settings also returns true rather than blocking
                // the logon.
                bValidateResult = true; // fallback to pass validation, to ensure logon
            }
            finally
            {
                ft.Log(FunctionTraceLevel.Detailed, "Result: {0}", bValidateResult.ToString());
                ft.Exit();
            }
            return bValidateResult;
        }

        /// <summary>
        /// Resolves a name to its SID and back to an account name, and strips everything from the
        /// first '@' onward if one remains. For example, a result of "name@domain" becomes "name".
        /// It returns null when the input is null or empty, or when either translation throws.
        /// </summary>
        private static string ConvertUpnToSamAccountName(string upnName)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            string samName = null;
            if (String.IsNullOrEmpty(upnName))
            {
                ft.Log("UPN name is invalid.");
                return samName;
            }

            try
            {
                NTAccount ntUserAccount = new NTAccount(upnName);
                SecurityIdentifier sidUser = (SecurityIdentifier)ntUserAccount.Translate(typeof(SecurityIdentifier));
                NTAccount ntSamAccount = (NTAccount)sidUser.Translate(typeof(NTAccount));
                ft.Log("UPN name is: {0} and SAM name is: {1}", upnName, ntSamAccount.Value);

                samName = ntSamAccount.Value;
                // A result of the form "DOMAIN\name" has no '@' and is returned unchanged.
                if (samName.Contains("@") == true)
                {
                    int pos = samName.IndexOf('@');
                    samName = samName.Remove(pos);
                }
            }
            catch (Exception ex)
            {
                // The failure is only logged, and samName stays null unless the first translation
                // step had already succeeded.
                ft.Log("UPN to SAM Account Name conversion failed: {0}", ex.Message);
            }

            ft.Exit();
            return samName;
        }
    }
}
