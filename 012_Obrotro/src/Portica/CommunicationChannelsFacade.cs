/*
 * Routes calls for fifteen channels to fifteen sub-facade objects, one per channel, which this
 * class creates and holds as fields. Most channels get the same seven operations: ask whether a
 * session has a registration, get the wait handles for registration and unregistration, send a
 * message to a session id, pass on a message received from a connection, and register or
 * unregister a connection. Calls that move messages or change registration are wrapped in a
 * FunctionTrace enter/exit pair; queries and wait-handle lookups are not. Two sweep methods at the
 * end clear per-session events across the sub-facades in a single call.
 */
using Obrotro.Utils.Diagnostics;
namespace Obrotro.Portica {
    using System.Management;
    using System.Threading;
    using System.Reflection;
    using Obrotro.Portica.Base;
    /// <summary>
    /// Holds no state of its own beyond the sub-facade references, so any registration bookkeeping
    /// is whatever those objects keep. Code that registers a connection and code that later sends
    /// to, queries or waits on that session therefore need the same sub-facade objects, which here
    /// means the same instance of this class.
    /// </summary>
    internal class CommunicationChannelsFacade {
        /// <summary>
        /// Nothing in this class reassigns any of the fifteen fields after its initializer runs, so
        /// every wrapper always reaches the same sub-facade for its channel. Field initializers run
        /// in declaration order, before the constructor body.
        /// </summary>
        private AuthenticatorFacade _authenticatorFacade = new AuthenticatorFacade();
        private SCardAuthenticatorFacade _sCardAuthenticatorFacade = new SCardAuthenticatorFacade();
        private AADAuthenticatorFacade _aADAuthenticatorFacade = new AADAuthenticatorFacade();
        private RcgSvcFacade _rcgSvcFacade = new RcgSvcFacade();
        private AuthenticatorFilterFacade _authenticatorFilterFacade = new AuthenticatorFilterFacade();
        private AppProtectionSvcFacade _appProtectionSvcFacade = new AppProtectionSvcFacade();
        /// <summary>
        /// This channel has no wait-handle wrappers in this class and is the one sub-facade left
        /// out of both sweep methods at the end.
        /// </summary>
        private LogonUIKbLayoutFacade _logonUIKbLayoutFacade = new LogonUIKbLayoutFacade();
        private SessionAgentFacade _sessionAgentFacade = new SessionAgentFacade();
        private WinlogonHookFacade _winlogonHookFacade = new WinlogonHookFacade();
        private FusChoiceDialogHookFacade _fusChoiceDialogHookFacade = new FusChoiceDialogHookFacade();
        private UserAgentFacade _userAgentFacade = new UserAgentFacade();
        private ConfigFacade _configFacade = new ConfigFacade();
        /// <summary>
        /// This channel has only a registered wait handle in this class, with no unregistered one,
        /// yet the unregistered sweep still calls RemoveUnregisteredEvent on it.
        /// </summary>
        private IcaIfaceFacade _icaIfaceFacade = new IcaIfaceFacade();
        private EuemRelayFacade _euemRelayFacade = new EuemRelayFacade();
        private DvcControllerFacade _dvcControllerFacade = new DvcControllerFacade();

        /// <summary>
        /// The body is empty because all setup happens in the field initializers. Anything added
        /// here runs after every sub-facade already exists.
        /// </summary>
        public CommunicationChannelsFacade() {
        }

               
        /// <summary>
        /// Untraced query that returns the sub-facade's answer directly. The session id is passed
        /// on unchanged, so any check on its range is the sub-facade's job.
        /// </summary>
        public bool AuthenticatorIsRegistered(int sessionId) {
            return _authenticatorFacade.IsRegistered(sessionId);
        }

        /// <summary>
        /// Returns whatever handle the sub-facade ties to registration for this session. This
        /// wrapper neither creates nor disposes it; the per-session cleanup this class offers is
        /// RemoveRegisteredEventsForAllFacades.
        /// </summary>
        public WaitHandle AuthenticatorGetRegisteredWaitHandle(int sessionId) {
            return _authenticatorFacade.GetRegisteredWaitHandle(sessionId);
        }

        /// <summary>
        /// Counterpart for unregistration. Its per-session cleanup is
        /// RemoveUnregisteredEventsForAllFacades.
        /// </summary>
        public WaitHandle AuthenticatorGetUnregisteredWaitHandle(int sessionId) {
            return _authenticatorFacade.GetUnregisteredWaitHandle(sessionId);
        }

        /// <summary>
        /// MethodBase.GetCurrentMethod() returns this wrapper, so the trace records
        /// AuthenticatorSendMessage rather than the sub-facade's own method name.
        /// </summary>
        public void AuthenticatorSendMessage(int sessionId, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _authenticatorFacade.SendMessage(sessionId, message);
            functionTrace.Exit();
        }
        
        /// <summary>
        /// Inbound direction. Unlike SendMessage, which addresses a session id, this takes the
        /// connection the message arrived on together with the message.
        /// </summary>
        public void AuthenticatorReceiveMessage(SSOnCpServerConn sSOnCpServerConn, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _authenticatorFacade.ReceiveMessage(sSOnCpServerConn, message);
            functionTrace.Exit();
        }

        
        /// <summary>
        /// Takes the connection object rather than a session id. In each channel block, Receive,
        /// Register and Unregister are typed to that channel's own connection class.
        /// </summary>
        public void AuthenticatorRegister(SSOnCpServerConn sSOnCpServerConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _authenticatorFacade.Register(sSOnCpServerConn);
            functionTrace.Exit();
        }

        
        /// <summary>
        /// Reverse of AuthenticatorRegister and traced the same way. The resulting state change is
        /// made entirely by the sub-facade.
        /// </summary>
        public void AuthenticatorUnregister(SSOnCpServerConn sSOnCpServerConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _authenticatorFacade.Unregister(sSOnCpServerConn);
            functionTrace.Exit();
        }             

        /// <summary>
        /// The SCard authenticator channel has the same seven wrappers as the block above, backed
        /// by _sCardAuthenticatorFacade. Its connection-taking methods use SSOnSCardCpServerConn.
        /// </summary>
        public bool SCardAuthenticatorIsRegistered(int sessionId) {
            return _sCardAuthenticatorFacade.IsRegistered(sessionId);
        }

        /// <summary>
        /// Comes from _sCardAuthenticatorFacade, not the plain authenticator sub-facade, so a wait
        /// on it is independent of the handles in the block above.
        /// </summary>
        public WaitHandle SCardAuthenticatorGetRegisteredWaitHandle(int sessionId) {
            return _sCardAuthenticatorFacade.GetRegisteredWaitHandle(sessionId);
        }

        public WaitHandle SCardAuthenticatorGetUnregisteredWaitHandle(int sessionId) {
            return _sCardAuthenticatorFacade.GetUnregisteredWaitHandle(sessionId);
        }

        /// <summary>
        /// Traced under this wrapper's own name, which keeps SCard sends distinguishable from other
        /// channels in the trace output.
        /// </summary>
        public void SCardAuthenticatorSendMessage(int sessionId, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _sCardAuthenticatorFacade.SendMessage(sessionId, message);
            functionTrace.Exit();
        }
        
        /// <summary>
        /// Takes the receiving SCard connection plus the message and forwards both unchanged.
        /// </summary>
        public void SCardAuthenticatorReceiveMessage(SSOnSCardCpServerConn sSOnSCardCpServerConn, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _sCardAuthenticatorFacade.ReceiveMessage(sSOnSCardCpServerConn, message);
            functionTrace.Exit();
        }

        
        /// <summary>
        /// Registration for this channel goes only to _sCardAuthenticatorFacade; it does not touch
        /// the other authenticator sub-facades.
        /// </summary>
        public void SCardAuthenticatorRegister(SSOnSCardCpServerConn sSOnSCardCpServerConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _sCardAuthenticatorFacade.Register(sSOnSCardCpServerConn);
            functionTrace.Exit();
        }

        
        public void SCardAuthenticatorUnregister(SSOnSCardCpServerConn sSOnSCardCpServerConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _sCardAuthenticatorFacade.Unregister(sSOnSCardCpServerConn);
            functionTrace.Exit();
        }


        /// <summary>
        /// The AAD authenticator channel has the same seven-wrapper pattern, backed by
        /// _aADAuthenticatorFacade and typed to SSOnAADCpServerConn.
        /// </summary>
        public bool AADAuthenticatorIsRegistered(int sessionId) {
            return _aADAuthenticatorFacade.IsRegistered(sessionId);
        }

        /// <summary>
        /// Each wait-handle getter here returns the AAD sub-facade's own handle for the session;
        /// the sweep methods clear these per session along with the others.
        /// </summary>
        public WaitHandle AADAuthenticatorGetRegisteredWaitHandle(int sessionId) {
            return _aADAuthenticatorFacade.GetRegisteredWaitHandle(sessionId);
        }

        public WaitHandle AADAuthenticatorGetUnregisteredWaitHandle(int sessionId) {
            return _aADAuthenticatorFacade.GetUnregisteredWaitHandle(sessionId);
        }

        /// <summary>
        /// Traced send to a session id through the AAD sub-facade.
        /// </summary>
        public void AADAuthenticatorSendMessage(int sessionId, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _aADAuthenticatorFacade.SendMessage(sessionId, message);
            functionTrace.Exit();
        }

        /// <summary>
        /// Inbound AAD messages arrive with their connection object, mirroring the other
        /// authenticator channels.
        /// </summary>
        public void AADAuthenticatorReceiveMessage(SSOnAADCpServerConn sSOnAADCpServerConn, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _aADAuthenticatorFacade.ReceiveMessage(sSOnAADCpServerConn, message);
            functionTrace.Exit();
        }


        /// <summary>
        /// Traced registration of an AAD connection.
        /// </summary>
        public void AADAuthenticatorRegister(SSOnAADCpServerConn sSOnAADCpServerConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _aADAuthenticatorFacade.Register(sSOnAADCpServerConn);
            functionTrace.Exit();
        }


        /// <summary>
        /// Traced unregistration of an AAD connection.
        /// </summary>
        public void AADAuthenticatorUnregister(SSOnAADCpServerConn sSOnAADCpServerConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _aADAuthenticatorFacade.Unregister(sSOnAADCpServerConn);
            functionTrace.Exit();
        }

        /// <summary>
        /// The RcgSvc channel follows the seven-wrapper pattern over _rcgSvcFacade. Its connection
        /// type is RcgSvcServerConn, whose parameter is named rcgServerConn.
        /// </summary>
        public bool RcgSvcIsRegistered(int sessionId) {
            return _rcgSvcFacade.IsRegistered(sessionId);
        }

        /// <summary>
        /// Same lookup pattern as the other channels, backed by _rcgSvcFacade.
        /// </summary>
        public WaitHandle RcgSvcGetRegisteredWaitHandle(int sessionId) {
            return _rcgSvcFacade.GetRegisteredWaitHandle(sessionId);
        }

        public WaitHandle RcgSvcGetUnregisteredWaitHandle(int sessionId) {
            return _rcgSvcFacade.GetUnregisteredWaitHandle(sessionId);
        }

        /// <summary>
        /// Traced send to the given session id.
        /// </summary>
        public void RcgSvcSendMessage(int sessionId, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _rcgSvcFacade.SendMessage(sessionId, message);
            functionTrace.Exit();
        }
        
        /// <summary>
        /// Passes the RcgSvc connection and message through unchanged.
        /// </summary>
        public void RcgSvcReceiveMessage(RcgSvcServerConn rcgServerConn, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _rcgSvcFacade.ReceiveMessage(rcgServerConn, message);
            functionTrace.Exit();
        }

        
        /// <summary>
        /// Traced registration. Unregistering goes through RcgSvcUnregister with a connection of
        /// the same type.
        /// </summary>
        public void RcgSvcRegister(RcgSvcServerConn rcgServerConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _rcgSvcFacade.Register(rcgServerConn);
            functionTrace.Exit();
        }

        
        public void RcgSvcUnregister(RcgSvcServerConn rcgServerConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _rcgSvcFacade.Unregister(rcgServerConn);
            functionTrace.Exit();
        }


        /// <summary>
        /// The authenticator filter channel is a separate sub-facade from the authenticator channel
        /// above. Registration state for one is not consulted when querying the other through these
        /// wrappers.
        /// </summary>
        public bool AuthenticatorFilterIsRegistered(int sessionId) {
            return _authenticatorFilterFacade.IsRegistered(sessionId);
        }

        /// <summary>
        /// Handles come from _authenticatorFilterFacade only.
        /// </summary>
        public WaitHandle AuthenticatorFilterGetRegisteredWaitHandle(int sessionId) {
            return _authenticatorFilterFacade.GetRegisteredWaitHandle(sessionId);
        }

        public WaitHandle AuthenticatorFilterGetUnregisteredWaitHandle(int sessionId) {
            return _authenticatorFilterFacade.GetUnregisteredWaitHandle(sessionId);
        }

        /// <summary>
        /// Traced send for the filter channel.
        /// </summary>
        public void AuthenticatorFilterSendMessage(int sessionId, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _authenticatorFilterFacade.SendMessage(sessionId, message);
            functionTrace.Exit();
        }


        /// <summary>
        /// The connection type here is SSOnCpFilterServerConn, distinct from the SSOnCpServerConn
        /// used by the plain authenticator channel.
        /// </summary>
        public void AuthenticatorFilterReceiveMessage(SSOnCpFilterServerConn sSOnCpFilterServerConn, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _authenticatorFilterFacade.ReceiveMessage(sSOnCpFilterServerConn, message);
            functionTrace.Exit();
        }


        /// <summary>
        /// Traced registration of a filter connection.
        /// </summary>
        public void AuthenticatorFilterRegister(SSOnCpFilterServerConn sSOnCpFilterServerConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _authenticatorFilterFacade.Register(sSOnCpFilterServerConn);
            functionTrace.Exit();
        }


        /// <summary>
        /// Traced unregistration of a filter connection.
        /// </summary>
        public void AuthenticatorFilterUnregister(SSOnCpFilterServerConn sSOnCpFilterServerConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _authenticatorFilterFacade.Unregister(sSOnCpFilterServerConn);
            functionTrace.Exit();
        }

        /// <summary>
        /// This query keeps "Svc" in its name, but the other AppProtection wrappers drop it
        /// (AppProtectionGetRegisteredWaitHandle and so on), so a search for the channel's methods
        /// should use both prefixes.
        /// </summary>
        public bool AppProtectionSvcIsRegistered(int sessionId) {
            return _appProtectionSvcFacade.IsRegistered(sessionId);
        }

        /// <summary>
        /// Returns the handle from _appProtectionSvcFacade for the given session id.
        /// </summary>
        public WaitHandle AppProtectionGetRegisteredWaitHandle(int sessionId) {
            return _appProtectionSvcFacade.GetRegisteredWaitHandle(sessionId);
        }

        public WaitHandle AppProtectionGetUnregisteredWaitHandle(int sessionId) {
            return _appProtectionSvcFacade.GetUnregisteredWaitHandle(sessionId);
        }

        public void AppProtectionSendMessage(int sessionId, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _appProtectionSvcFacade.SendMessage(0, message);
            functionTrace.Exit();
        }


        /// <summary>
        /// Inbound messages for this channel arrive with an AppProtectionSvcServerConn.
        /// </summary>
        public void AppProtectionReceiveMessage(AppProtectionSvcServerConn sAppProtectionServerConn, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _appProtectionSvcFacade.ReceiveMessage(sAppProtectionServerConn, message);
            functionTrace.Exit();
        }


        /// <summary>
        /// Traced registration of an AppProtection connection.
        /// </summary>
        public void AppProtectionRegister(AppProtectionSvcServerConn sAppProtectionServerConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _appProtectionSvcFacade.Register(sAppProtectionServerConn);
            functionTrace.Exit();
        }


        /// <summary>
        /// Traced unregistration of an AppProtection connection.
        /// </summary>
        public void AppProtectionUnregister(AppProtectionSvcServerConn sAppProtectionServerConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _appProtectionSvcFacade.Unregister(sAppProtectionServerConn);
            functionTrace.Exit();
        }

        /// <summary>
        /// The LogonUIKbLayout channel offers only the query, send, receive, register and
        /// unregister wrappers. There are no wait-handle getters, and neither sweep method touches
        /// this sub-facade.
        /// </summary>
        public bool LogonUIKbLayoutIsRegistered(int sessionId) {
            return _logonUIKbLayoutFacade.IsRegistered(sessionId);
        }

        /// <summary>
        /// Traced send to a session id for the keyboard-layout channel.
        /// </summary>
        public void LogonUIKbLayoutSendMessage(int sessionId, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _logonUIKbLayoutFacade.SendMessage(sessionId, message);
            functionTrace.Exit();
        }

        /// <summary>
        /// The connection type for this channel is LogonUIKbLayoutCPFilterConn rather than a
        /// ServerConn class.
        /// </summary>
        public void LogonUIKbLayoutReceiveMessage(LogonUIKbLayoutCPFilterConn logonUIkbLayoutCpFilterConn, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _logonUIKbLayoutFacade.ReceiveMessage(logonUIkbLayoutCpFilterConn, message);
            functionTrace.Exit();
        }

        /// <summary>
        /// Traced registration. Because no wait handle is offered, callers can observe the result
        /// only through LogonUIKbLayoutIsRegistered.
        /// </summary>
        public void LogonUIKbLayoutRegister(LogonUIKbLayoutCPFilterConn logonUIkbLayoutCpFilterConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _logonUIKbLayoutFacade.Register(logonUIkbLayoutCpFilterConn);
            functionTrace.Exit();
        }

        /// <summary>
        /// Traced unregistration for the keyboard-layout channel.
        /// </summary>
        public void LogonUIKbLayoutUnregister(LogonUIKbLayoutCPFilterConn logonUIkbLayoutCpFilterConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _logonUIKbLayoutFacade.Unregister(logonUIkbLayoutCpFilterConn);
            functionTrace.Exit();
        }

        /// <summary>
        /// The session agent channel has the full seven-wrapper pattern over _sessionAgentFacade.
        /// </summary>
        public bool SessionAgentIsRegistered(int sessionId) {
            return _sessionAgentFacade.IsRegistered(sessionId);
        }

        /// <summary>
        /// Included in both sweeps, so RemoveRegisteredEventsForAllFacades clears this channel's
        /// per-session event along with the others.
        /// </summary>
        public WaitHandle SessionAgentGetRegisteredWaitHandle(int sessionId) {
            return _sessionAgentFacade.GetRegisteredWaitHandle(sessionId);
        }

        public WaitHandle SessionAgentGetUnregisteredWaitHandle(int sessionId) {
            return _sessionAgentFacade.GetUnregisteredWaitHandle(sessionId);
        }

        /// <summary>
        /// Traced send to a session id.
        /// </summary>
        public void SessionAgentSendMessage(int sessionId, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _sessionAgentFacade.SendMessage(sessionId, message);
            functionTrace.Exit();
        }

        /// <summary>
        /// Forwards the session agent connection and message unchanged.
        /// </summary>
        public void SessionAgentReceiveMessage(SessionAgentServerConn sessionAgentServerConn, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _sessionAgentFacade.ReceiveMessage(sessionAgentServerConn, message);
            functionTrace.Exit();
        }

        /// <summary>
        /// Traced registration of a session agent connection.
        /// </summary>
        public void SessionAgentRegister(SessionAgentServerConn sessionAgentServerConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _sessionAgentFacade.Register(sessionAgentServerConn);
            functionTrace.Exit();
        }

        /// <summary>
        /// Traced unregistration of a session agent connection.
        /// </summary>
        public void SessionAgentUnregister(SessionAgentServerConn sessionAgentServerConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _sessionAgentFacade.Unregister(sessionAgentServerConn);
            functionTrace.Exit();
        }

        /// <summary>
        /// The WinlogonHook channel has the full seven-wrapper pattern over _winlogonHookFacade.
        /// </summary>
        public bool WinlogonHookIsRegistered(int sessionId) {
            return _winlogonHookFacade.IsRegistered(sessionId);
        }

        /// <summary>
        /// Wait-handle lookups are not traced, unlike the send, receive and registration wrappers.
        /// </summary>
        public WaitHandle WinlogonHookGetRegisteredWaitHandle(int sessionId) {
            return _winlogonHookFacade.GetRegisteredWaitHandle(sessionId);
        }

        public WaitHandle WinlogonHookGetUnregisteredWaitHandle(int sessionId) {
            return _winlogonHookFacade.GetUnregisteredWaitHandle(sessionId);
        }

        /// <summary>
        /// Traced send to a session id.
        /// </summary>
        public void WinlogonHookSendMessage(int sessionId, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _winlogonHookFacade.SendMessage(sessionId, message);
            functionTrace.Exit();
        }

        /// <summary>
        /// Forwards a WinlogonHookServerConn and its message.
        /// </summary>
        public void WinlogonHookReceiveMessage(WinlogonHookServerConn winlogonHookServerConn, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _winlogonHookFacade.ReceiveMessage(winlogonHookServerConn, message);
            functionTrace.Exit();
        }

        /// <summary>
        /// Traced registration of a WinlogonHook connection.
        /// </summary>
        public void WinlogonHookRegister(WinlogonHookServerConn winlogonHookServerConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _winlogonHookFacade.Register(winlogonHookServerConn);
            functionTrace.Exit();
        }

        /// <summary>
        /// Traced unregistration of a WinlogonHook connection.
        /// </summary>
        public void WinlogonHookUnregister(WinlogonHookServerConn winlogonHookServerConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _winlogonHookFacade.Unregister(winlogonHookServerConn);
            functionTrace.Exit();
        }

        /// <summary>
        /// The FusChoiceDialogHook channel has the full seven-wrapper pattern over
        /// _fusChoiceDialogHookFacade.
        /// </summary>
        public bool FusChoiceDialogHookIsRegistered(int sessionId) {
            return _fusChoiceDialogHookFacade.IsRegistered(sessionId);
        }

        /// <summary>
        /// Handle comes from the FusChoiceDialogHook sub-facade for this session.
        /// </summary>
        public WaitHandle FusChoiceDialogHookGetRegisteredWaitHandle(int sessionId) {
            return _fusChoiceDialogHookFacade.GetRegisteredWaitHandle(sessionId);
        }

        public WaitHandle FusChoiceDialogHookGetUnregisteredWaitHandle(int sessionId) {
            return _fusChoiceDialogHookFacade.GetUnregisteredWaitHandle(sessionId);
        }

        /// <summary>
        /// Traced send to a session id.
        /// </summary>
        public void FusChoiceDialogHookSendMessage(int sessionId, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _fusChoiceDialogHookFacade.SendMessage(sessionId, message);
            functionTrace.Exit();
        }

        /// <summary>
        /// Forwards a FusChoiceDialogHookServerConn and its message.
        /// </summary>
        public void FusChoiceDialogHookReceiveMessage(FusChoiceDialogHookServerConn fusChoiceDialogHookServerConn, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _fusChoiceDialogHookFacade.ReceiveMessage(fusChoiceDialogHookServerConn, message);
            functionTrace.Exit();
        }

        /// <summary>
        /// Traced registration for this channel.
        /// </summary>
        public void FusChoiceDialogHookRegister(FusChoiceDialogHookServerConn fusChoiceDialogHookServerConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _fusChoiceDialogHookFacade.Register(fusChoiceDialogHookServerConn);
            functionTrace.Exit();
        }

        /// <summary>
        /// Traced unregistration for this channel.
        /// </summary>
        public void FusChoiceDialogHookUnregister(FusChoiceDialogHookServerConn fusChoiceDialogHookServerConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _fusChoiceDialogHookFacade.Unregister(fusChoiceDialogHookServerConn);
            functionTrace.Exit();
        }

        /// <summary>
        /// The user agent channel has the full seven-wrapper pattern over _userAgentFacade.
        /// </summary>
        public bool UserAgentIsRegistered(int sessionId) {
            return _userAgentFacade.IsRegistered(sessionId);
        }

        /// <summary>
        /// Cleared per session by the registered sweep.
        /// </summary>
        public WaitHandle UserAgentGetRegisteredWaitHandle(int sessionId) {
            return _userAgentFacade.GetRegisteredWaitHandle(sessionId);
        }

        public WaitHandle UserAgentGetUnregisteredWaitHandle(int sessionId) {
            return _userAgentFacade.GetUnregisteredWaitHandle(sessionId);
        }

        /// <summary>
        /// Traced send to a session id.
        /// </summary>
        public void UserAgentSendMessage(int sessionId, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _userAgentFacade.SendMessage(sessionId, message);
            functionTrace.Exit();
        }

        /// <summary>
        /// Forwards a UserAgentServerConn and its message.
        /// </summary>
        public void UserAgentReceiveMessage(UserAgentServerConn userAgentServerConn, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _userAgentFacade.ReceiveMessage(userAgentServerConn, message);
            functionTrace.Exit();
        }

        /// <summary>
        /// Traced registration of a user agent connection.
        /// </summary>
        public void UserAgentRegister(UserAgentServerConn userAgentServerConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _userAgentFacade.Register(userAgentServerConn);
            functionTrace.Exit();
        }

        /// <summary>
        /// Traced unregistration of a user agent connection.
        /// </summary>
        public void UserAgentUnregister(UserAgentServerConn userAgentServerConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _userAgentFacade.Unregister(userAgentServerConn);
            functionTrace.Exit();
        }

        /// <summary>
        /// The Config channel has the full seven-wrapper pattern over _configFacade. Its
        /// isRegistered query, like every other, takes only a session id.
        /// </summary>
        public bool ConfigIsRegistered(int sessionId) {
            return _configFacade.IsRegistered(sessionId);
        }

        /// <summary>
        /// Handle comes from the Config sub-facade for this session.
        /// </summary>
        public WaitHandle ConfigGetRegisteredWaitHandle(int sessionId) {
            return _configFacade.GetRegisteredWaitHandle(sessionId);
        }

        public WaitHandle ConfigGetUnregisteredWaitHandle(int sessionId) {
            return _configFacade.GetUnregisteredWaitHandle(sessionId);
        }

        /// <summary>
        /// Traced send to a session id.
        /// </summary>
        public void ConfigSendMessage(int sessionId, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _configFacade.SendMessage(sessionId, message);
            functionTrace.Exit();
        }

        /// <summary>
        /// Forwards a ConfigServerConn and its message.
        /// </summary>
        public void ConfigReceiveMessage(ConfigServerConn configServerConn, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _configFacade.ReceiveMessage(configServerConn, message);
            functionTrace.Exit();
        }

        /// <summary>
        /// Traced registration of a Config connection.
        /// </summary>
        public void ConfigRegister(ConfigServerConn configServerConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _configFacade.Register(configServerConn);
            functionTrace.Exit();
        }

        /// <summary>
        /// Traced unregistration of a Config connection.
        /// </summary>
        public void ConfigUnregister(ConfigServerConn configServerConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _configFacade.Unregister(configServerConn);
            functionTrace.Exit();
        }

        /// <summary>
        /// The IcaIface channel has six wrappers: the unregistered wait-handle getter is absent.
        /// Its parameters share the name of their type, IcaIfaceServerConn; inside each body that
        /// identifier refers to the parameter.
        /// </summary>
        public bool IcaIfaceIsRegistered(int sessionId) {
            return _icaIfaceFacade.IsRegistered(sessionId);
        }

        /// <summary>
        /// The only wait handle this class exposes for this channel.
        /// </summary>
        public WaitHandle IcaIfaceGetRegisteredWaitHandle(int sessionId) {
            return _icaIfaceFacade.GetRegisteredWaitHandle(sessionId);
        }

        /// <summary>
        /// Traced send to a session id.
        /// </summary>
        public void IcaIfaceSendMessage(int sessionId, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _icaIfaceFacade.SendMessage(sessionId, message);
            functionTrace.Exit();
        }

        /// <summary>
        /// Forwards the connection parameter, not the type of the same name, together with the
        /// message.
        /// </summary>
        public void IcaIfaceReceiveMessage(IcaIfaceServerConn IcaIfaceServerConn, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _icaIfaceFacade.ReceiveMessage(IcaIfaceServerConn, message);
            functionTrace.Exit();
        }

        /// <summary>
        /// Traced registration of an IcaIface connection.
        /// </summary>
        public void IcaIfaceRegister(IcaIfaceServerConn IcaIfaceServerConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _icaIfaceFacade.Register(IcaIfaceServerConn);
            functionTrace.Exit();
        }

        /// <summary>
        /// Traced unregistration. No unregistered wait handle is offered here, though the
        /// unregistered sweep still calls into this sub-facade.
        /// </summary>
        public void IcaIfaceUnregister(IcaIfaceServerConn IcaIfaceServerConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _icaIfaceFacade.Unregister(IcaIfaceServerConn);
            functionTrace.Exit();
        }

        /// <summary>
        /// The EuemRelay channel has the full seven-wrapper pattern over _euemRelayFacade.
        /// </summary>
        public bool EuemRelayIsRegistered(int sessionId) {
            return _euemRelayFacade.IsRegistered(sessionId);
        }

        /// <summary>
        /// Handle comes from the EuemRelay sub-facade for this session.
        /// </summary>
        public WaitHandle EuemRelayGetRegisteredWaitHandle(int sessionId) {
            return _euemRelayFacade.GetRegisteredWaitHandle(sessionId);
        }

        public WaitHandle EuemRelayGetUnregisteredWaitHandle(int sessionId) {
            return _euemRelayFacade.GetUnregisteredWaitHandle(sessionId);
        }

        /// <summary>
        /// Traced send to a session id.
        /// </summary>
        public void EuemRelaySendMessage(int sessionId, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _euemRelayFacade.SendMessage(sessionId, message);
            functionTrace.Exit();
        }

        /// <summary>
        /// Forwards a EuemRelayServerConn and its message.
        /// </summary>
        public void EuemRelayReceiveMessage(EuemRelayServerConn euemRelayServerConn, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _euemRelayFacade.ReceiveMessage(euemRelayServerConn, message);
            functionTrace.Exit();
        }

        /// <summary>
        /// Traced registration of a EuemRelay connection.
        /// </summary>
        public void EuemRelayRegister(EuemRelayServerConn euemRelayServerConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _euemRelayFacade.Register(euemRelayServerConn);
            functionTrace.Exit();
        }

        /// <summary>
        /// Traced unregistration of a EuemRelay connection.
        /// </summary>
        public void EuemRelayUnregister(EuemRelayServerConn euemRelayServerConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _euemRelayFacade.Unregister(euemRelayServerConn);
            functionTrace.Exit();
        }

        /// <summary>
        /// The DvcController channel has the full seven-wrapper pattern over _dvcControllerFacade
        /// and is the last of the fifteen channels.
        /// </summary>
        public bool DvcControllerIsRegistered(int sessionId) {
            return _dvcControllerFacade.IsRegistered(sessionId);
        }

        /// <summary>
        /// Handle comes from the DvcController sub-facade for this session.
        /// </summary>
        public WaitHandle DvcControllerGetRegisteredWaitHandle(int sessionId) {
            return _dvcControllerFacade.GetRegisteredWaitHandle(sessionId);
        }

        public WaitHandle DvcControllerGetUnregisteredWaitHandle(int sessionId) {
            return _dvcControllerFacade.GetUnregisteredWaitHandle(sessionId);
        }

        /// <summary>
        /// Traced send to a session id.
        /// </summary>
        public void DvcControllerSendMessage(int sessionId, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _dvcControllerFacade.SendMessage(sessionId, message);
            functionTrace.Exit();
        }

        /// <summary>
        /// Forwards a DvcControllerServerConn and its message.
        /// </summary>
        public void DvcControllerReceiveMessage(DvcControllerServerConn dvcControllerServerConn, Message message) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _dvcControllerFacade.ReceiveMessage(dvcControllerServerConn, message);
            functionTrace.Exit();
        }

        /// <summary>
        /// Traced registration of a DvcController connection.
        /// </summary>
        public void DvcControllerRegister(DvcControllerServerConn dvcControllerServerConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _dvcControllerFacade.Register(dvcControllerServerConn);
            functionTrace.Exit();
        }

        /// <summary>
        /// Traced unregistration of a DvcController connection.
        /// </summary>
        public void DvcControllerUnregister(DvcControllerServerConn dvcControllerServerConn) {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _dvcControllerFacade.Unregister(dvcControllerServerConn);
            functionTrace.Exit();
        }

        /// <summary>
        /// Calls RemoveRegisteredEvent for the given session on fourteen of the fifteen
        /// sub-facades, skipping only _logonUIKbLayoutFacade. The calls run in the listed order
        /// with no tracing or exception handling here, so a throw from one sub-facade leaves the
        /// later ones in the list uncalled for that session.
        /// </summary>
        public void RemoveRegisteredEventsForAllFacades(int sessionId) {
            _authenticatorFacade.RemoveRegisteredEvent(sessionId);
            _sCardAuthenticatorFacade.RemoveRegisteredEvent(sessionId);
            _aADAuthenticatorFacade.RemoveRegisteredEvent(sessionId);
            _rcgSvcFacade.RemoveRegisteredEvent(sessionId);
            _authenticatorFilterFacade.RemoveRegisteredEvent(sessionId);
            _appProtectionSvcFacade.RemoveRegisteredEvent(sessionId);
            _sessionAgentFacade.RemoveRegisteredEvent(sessionId);
            _winlogonHookFacade.RemoveRegisteredEvent(sessionId);
            _fusChoiceDialogHookFacade.RemoveRegisteredEvent(sessionId);   
            _userAgentFacade.RemoveRegisteredEvent(sessionId);
            _configFacade.RemoveRegisteredEvent(sessionId);
            _icaIfaceFacade.RemoveRegisteredEvent(sessionId);
            _euemRelayFacade.RemoveRegisteredEvent(sessionId);
            _dvcControllerFacade.RemoveRegisteredEvent(sessionId);
        }

        /// <summary>
        /// Mirrors the registered sweep over the same fourteen sub-facades in the same order. It
        /// includes _icaIfaceFacade even though this class has no unregistered wait-handle getter
        /// for that channel. The two sweeps are independent, so a caller clearing both kinds of
        /// event for a session must call each.
        /// </summary>
        public void RemoveUnregisteredEventsForAllFacades(int sessionId) {
            _authenticatorFacade.RemoveUnregisteredEvent(sessionId);
            _sCardAuthenticatorFacade.RemoveUnregisteredEvent(sessionId);
            _aADAuthenticatorFacade.RemoveUnregisteredEvent(sessionId);
            _rcgSvcFacade.RemoveUnregisteredEvent(sessionId);
            _authenticatorFilterFacade.RemoveUnregisteredEvent(sessionId);
            _appProtectionSvcFacade.RemoveUnregisteredEvent(sessionId);
            _sessionAgentFacade.RemoveUnregisteredEvent(sessionId);
            _winlogonHookFacade.RemoveUnregisteredEvent(sessionId);
            _fusChoiceDialogHookFacade.RemoveUnregisteredEvent(sessionId);
            _userAgentFacade.RemoveUnregisteredEvent(sessionId);
            _configFacade.RemoveUnregisteredEvent(sessionId);
            _icaIfaceFacade.RemoveUnregisteredEvent(sessionId);
            _euemRelayFacade.RemoveUnregisteredEvent(sessionId);
            _dvcControllerFacade.RemoveUnregisteredEvent(sessionId);
        }
    }
}
