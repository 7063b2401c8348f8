/*
 * Base state machine for one Windows session. It holds the session's numeric id, a per-instance
 * GUID key and the user identity, and it owns a display manager, three manual-reset events and a
 * user token handle. Start and Stop run the base machine and the display manager together, and
 * Stop also releases the token. The SessionParameters methods publish the session key, protocol,
 * user and client values through PolicyWriter under the session id, and later remove them. The
 * registry helpers unlink the session's connection id and copy per-session telemetry keys to a
 * location keyed by the session GUID. Nearly every helper traces and swallows its own exceptions,
 * so a failed step never stops the steps after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Obrotro.Portica
{
    #region WinBaseFsm

    internal abstract partial class WinBaseFsm : Obrotro.Portica.Base.FsmActiveFsm, IDisposable
    {
        #region Fields

        /// <summary>
        /// These two constants are not read anywhere in this class. Derived state machines can see
        /// them because they are protected.
        /// </summary>
        protected const int DisplayChangeMaxAttempt = 40;
        protected const int DisplayChangeWaitMilliseconds = 200;
        /// <summary>
        /// Set once in the constructor and never changed here. It is the key for every PolicyWriter
        /// call and for the registry paths built below.
        /// </summary>
        private int _sessionId;
        /// <summary>
        /// Starts as a new GUID for each instance. SessionParametersSetSessionKey publishes it, and
        /// SessionParametersDestroySessionKey deletes the published copy by this same value.
        /// </summary>
        private Guid _sessionKey;
        private bool _createdAsConsoleSession;
        private bool _brokeredRemoteSessionWaitForAuthenticator;
        /// <summary>
        /// Created for this session in the constructor. Start starts it right after the base
        /// machine, and Stop stops it right after the base machine.
        /// </summary>
        private DisplayManager _displayManager;
        private ClientCredentials _clientCredentials;
        private byte[] _rcgAuthenticationInfo;
        /// <summary>
        /// Marked volatile so that a write on one thread is seen by reads on other threads without
        /// caching. This gives no locking, so a check followed by a set is not atomic.
        /// </summary>
        private volatile bool _displayingCancelReasonModalDialogToUser;
        private volatile bool _displayingMessageModalDialogToUser;
        private bool _bAcrEnabled;
        private bool _bAcrConnection;
        private bool _bAcrRequiresReauthentication;
        private bool _bAcrForceRequiresReauthentication;
        private bool _bSessionLockedBeforeDisconnect;
        /// <summary>
        /// Readonly and given no initializer or constructor assignment here, so it keeps the
        /// default all-zero Guid value.
        /// </summary>
        protected readonly Guid ZeroGuid;
        protected System.Timers.Timer _disconnectedTimer;
        protected System.Timers.Timer _remotePCdisconnectedTimer;
        private const int DisconnectedTimerPollingInterval = 60000;
        private DateTime _disconnectedTimerStartingTime;
        private DateTime _remotePCDisconnectedTimerStartingTime;
        private TimeSpan _disconnectedTimerTimeout;
        private System.Timers.Timer _autoLogonTimer;
        private System.Timers.Timer _SasWarningTimer;
        private const int AutoLogonTimeoutDefault = 180000;
        private DateTime _autoLogonTimerStartingTime;
        protected bool _lastIsReconnect;
        protected Obrotro.StackControlCallback.LICENSE_RESULT _lastLicenseResult;
        protected WinBaseFsm.RemoteSessionValidateConnectionStatus _lastRemoteSessionValidateConnectionStatus;
        protected WinBaseFsm.ClientCredentialsLogonUserStatus _lastClientCredentialsLogonUserStatus;
        /// <summary>
        /// Guards Dispose so the three events are closed at most once, even when Dispose runs more
        /// than once.
        /// </summary>
        private bool _alreadyDisposed;
        protected long _SasWarningIssued;
        protected DateTime _LastSasWarning;
        protected DateTime _SessionStartTime;
        protected DateTime _ConnectionStartTime;
        private bool _CeipConnectStartEventLogged;
        private bool _CeipSessionStartEventLogged;
        private const string HDXHC_RZV = "HDXHC_RZV";
        private const string CEIP_PROXY_POLICY_DIRECT = "GD";
        private const string CEIP_PROXY_POLICY_HTTP = "GH";
        private const string CEIP_PROXY_POLICY_SOCKS5_TCP = "GT";
        private const string CEIP_PROXY_POLICY_SOCKS5_UDP = "GU";
        private const string CEIP_PROXY_PAC_DIRECT = "PD";
        private const string CEIP_PROXY_PAC_HTTP = "PH";
        private const string CEIP_PROXY_PAC_SOCKS5_TCP = "PT";
        private const string CEIP_PROXY_PAC_SOCKS5_UDP = "PU";
        protected bool _sessionParameterIsAnonymousSession;
        protected IEnumerable<string> _sessionParameterAppNames;
        protected Obrotro.Ica.App_State _sessionParameterAppState;
        protected readonly int DisplayCancelReasonModalDialogTimeout = 120000;
        /// <summary>
        /// Username, Domain and UserSid start empty and their setters reject null, so their getters
        /// never return null.
        /// </summary>
        private string _username = string.Empty;
        private string _domain = string.Empty;
        private string _userSid = string.Empty;
        /// <summary>
        /// Stays IntPtr.Zero until a handle is stored in it. Stop closes any non-zero handle and
        /// zeroes the field, so a later Stop does not close the same handle twice.
        /// </summary>
        private IntPtr _userTokenHandle = IntPtr.Zero;
        protected string _appProtectionData = string.Empty;
        /// <summary>
        /// All three events are created unsignaled. Waiters block until the matching Set method
        /// runs. Dispose closes them, and after that, calls on them throw ObjectDisposedException.
        /// </summary>
        private ManualResetEvent _sessionLockedEvent = new ManualResetEvent(false);
        private ManualResetEvent _sessionInLockedStateEvent = new ManualResetEvent(false);
        private ManualResetEvent _cleanupSessionCompletedEvent = new ManualResetEvent(false);
        protected Obrotro.StackControlCallback.ENCRYPTION_LEVEL _lastEncryptionLevel = Obrotro.StackControlCallback.ENCRYPTION_LEVEL.ENCRYPTION_LEVEL_BASIC;
        protected string _lastLicenseMessage = "";
        protected string _lastLicenseMessageTitle = "";
        protected string _DlgTextConnectionTimerWarning = "";
        protected string _DlgCaptionConnectionTimerWarning = "";
        protected string _DlgTextIdleTimerWarning = "";
        protected string _DlgCaptionIdleTimerWarning = "";
        protected string _lastClientCredentialsLogonUserSid = string.Empty;
        protected string _lastBrokeredUserSid = string.Empty;
        protected EuemData _euemData = new EuemData();
        private object _lockSasWarning = new object();
        protected string _sessionParameterInitialProgram = "";
        protected string _sessionParameterUserLogonTime = "";
        protected string _sessionParameterAppStateChangeTime = "";

        #endregion

        /// <summary>
        /// Base class for all FSMs that control a Session.
        /// </summary>
        #region Constructors

        public WinBaseFsm(string name, int sessionId, bool createdAsConsoleSession)
            : base(name)
        {
            // A new GUID is made per instance, so an FSM created later for a reused session id
            // gets a different key from the one before it.
            _sessionKey = Guid.NewGuid();
            _sessionId = sessionId;
            _createdAsConsoleSession = createdAsConsoleSession;
            // The display manager is tied to the same session id. It is created here but not
            // started until Start runs.
            _displayManager = new DisplayManager(sessionId);
        }

        #endregion

        #region Dispose of Object

        /// <summary>
        /// Closes the events only when called from Dispose() and not from a finalizer, because
        /// managed objects must not be touched during finalization. base.Dispose still runs on
        /// every call, including repeat calls. The user token handle is not released here; only
        /// Stop releases it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The flag is set even when disposing is false, so a later Dispose(true) will not
            // close the events either.
            if (!_alreadyDisposed)
            {
                if (disposing)
                {
                    _sessionLockedEvent.Close();
                    _sessionInLockedStateEvent.Close();
                    _cleanupSessionCompletedEvent.Close();
                }
                _alreadyDisposed = true;
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Abstract Methods

        /// <summary>
        /// Derived machines use the WTS session info to choose their starting state when attaching
        /// to a session that already exists.
        /// </summary>
        public abstract void SetInitialStateExistingSession(Obrotro.Portica.Interop.WTS_SESSION_INFO sessionInfo);

        /// <summary>
        /// Together with SetInitialStateExistingSession, this lets a derived machine take over a
        /// session that already has a user logged on, without going through a fresh logon path.
        /// </summary>
        public abstract void InitializeLoggedOnExistingSession();

        #endregion

        #region Native Methods

        #region //sdk/build/kernel/win64/lib/ctxsmcapi64.lib/
#pragma warning disable CA1707 // Identifiers should not contain underscores
        /// <summary>
        /// Each entry point is declared twice with the same EntryPoint, once for the 64-bit DLL and
        /// once for the 32-bit DLL. Only the variant whose DLL matches the process architecture can
        /// load, so callers must pick by bitness. Results come back as raw int codes.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("ctxsmcapi64.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi, EntryPoint = "CtxSmcOpenSessionHandle")]
        public static extern int CtxSmcOpenSessionHandle64(uint sessionId, out IntPtr phSession);

        //sdk/build/kernel/win64/lib/ctxsmcapi32.lib/
        [System.Runtime.InteropServices.DllImport("ctxsmcapi.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi, EntryPoint = "CtxSmcOpenSessionHandle")]
        public static extern int CtxSmcOpenSessionHandle32(uint sessionId, out IntPtr phSession);


        //sdk/build/kernel/win64/lib/ctxsmcapi64.lib/
        [System.Runtime.InteropServices.DllImport("ctxsmcapi64.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi, EntryPoint = "CtxSmcCloseSessionHandle")]
        public static extern int CtxSmcCloseSessionHandle64(IntPtr hSession);

        /// <summary>
        /// A handle opened with one variant must be closed with the variant of the same bitness.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("ctxsmcapi.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi, EntryPoint = "CtxSmcCloseSessionHandle")]
        public static extern int CtxSmcCloseSessionHandle32(IntPtr hSession);


        /// <summary>
        /// SetLastError is false, so Marshal.GetLastWin32Error gives no meaningful value after this
        /// call. Only the returned int reports failure. The caller owns both buffers and must pass
        /// their sizes in cbData and cbVCData.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("ctxsmcapi64.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi, EntryPoint = "CtxSmcGetSessionDataV2", SetLastError = false)]
        public static extern int CtxSmcGetSessionDataV2_64(IntPtr hSession, uint cbData, IntPtr pData, uint cbVCData, IntPtr pVCData, ref uint pcVC);

        /// <summary>
        /// This is the 32-bit binding of the same call. pcVC is passed by reference, so the native
        /// side can update the caller's count.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("ctxsmcapi.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Ansi, EntryPoint = "CtxSmcGetSessionDataV2", SetLastError = false)]
        public static extern int CtxSmcGetSessionDataV2_32(IntPtr hSession, uint cbData, IntPtr pData, uint cbVCData, IntPtr pVCData, ref uint pcVC);
#pragma warning restore CA1707 // Identifiers should not contain underscores
        #endregion

        #endregion

        #region Public Properties

        /// <summary>
        /// Read-only after construction, so every parameter write in this class targets the same
        /// session.
        /// </summary>
        public int SessionId
        {
            get { return _sessionId; }
        }

        /// <summary>
        /// Derived classes can replace the key. After that, SessionParametersSetSessionKey must run
        /// again to publish the new value, and a destroy call deletes only the key that is current
        /// at that moment.
        /// </summary>
        public Guid SessionKey
        {
            get { return _sessionKey; }
            protected set { _sessionKey = value; }
        }

        public string Username
        {
            get { return _username; }
            set
            {
                // Throwing on null keeps the field non-null. SessionParametersSetUserInfo then
                // always writes a string, never a missing value.
                if (value == null) { throw new ArgumentNullException("Username"); }
                _username = value;
            }
        }

        public string Domain
        {
            get { return _domain; }
            set
            {
                if (value == null) { throw new ArgumentNullException("Domain"); }
                _domain = value;
            }
        }

        public string UserSid
        {
            get { return _userSid; }
            set
            {
                if (value == null) { throw new ArgumentNullException("UserSid"); }
                _userSid = value;
            }
        }

        /// <summary>
        /// Unlike the string properties, this field starts as null, so the getter can return null
        /// until a value has been set.
        /// </summary>
        public byte[] RcgAuthenticationInfo
        {
            get { return _rcgAuthenticationInfo; }
            set
            {
                if (value == null) { throw new ArgumentNullException("RcgAuthenticationInfo"); }
                _rcgAuthenticationInfo = value;
            }
        }

        /// <summary>
        /// There is no setter, so outside code cannot replace the handle. Ownership stays with this
        /// object, which closes it in Stop.
        /// </summary>
        public IntPtr UserTokenHandle
        {
            get { return _userTokenHandle; }
        }

        public ManualResetEvent SessionLockedEvent
        {
            get { return _sessionLockedEvent; }
        }

        public ManualResetEvent SessionInLockedStateEvent
        {
            get { return _sessionInLockedStateEvent; }
        }

        /// <summary>
        /// Signals the locked-state event so that every waiter is released. Because it is a
        /// manual-reset event, it stays signaled until ResetSessionInLockedStateEvent runs.
        /// </summary>
        public void SetSessionInLockedStateEvent()
        {
            Obrotro.Utils.Diagnostics.FunctionTrace ft = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                // Set returns false when the underlying signal call fails. That case is logged as
                // an alarm and not thrown, so callers cannot tell it apart from success.
                if (SessionInLockedStateEvent.Set())
                    ft.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.Info4, "Succeeded to set SessionInLockedStateEvent");
                else
                    ft.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.Alarm, "Failed to set SessionInLockedStateEvent");
            }
            catch (Exception exception)
            {
                // Exceptions such as ObjectDisposedException after Dispose are logged here and do
                // not reach the caller.
                ft.Except(exception);
            }
            ft.Exit();
        }

        /// <summary>
        /// Returns the event to unsignaled so that later waits block again. Pair it with
        /// SetSessionInLockedStateEvent for each lock and unlock cycle.
        /// </summary>
        public void ResetSessionInLockedStateEvent()
        {
            Obrotro.Utils.Diagnostics.FunctionTrace ft = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                if (SessionInLockedStateEvent.Reset())
                    ft.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.Info4, "Succeeded to reset SessionInLockedStateEvent");
                else
                    ft.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.Alarm, "Failed to reset SessionInLockedStateEvent");
            }
            catch (Exception exception)
            {
                ft.Except(exception);
            }
            ft.Exit();
        }

        public ManualResetEvent CleanupSessionCompletedEvent
        {
            get { return _cleanupSessionCompletedEvent; }
        }

        /// <summary>
        /// Protected, so only this machine and its subclasses can announce that cleanup finished.
        /// Outside code can only wait on the event or reset it.
        /// </summary>
        protected void SetCleanupSessionCompletedEvent()
        {
            Obrotro.Utils.Diagnostics.FunctionTrace ft = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                if (CleanupSessionCompletedEvent.Set())
                    ft.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.Info4, "Succeeded to set CleanupSessionCompletedEvent");
                else
                    ft.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.Alarm, "Failed to set CleanupSessionCompletedEvent");
            }
            catch (Exception exception)
            {
                ft.Except(exception);
            }
            ft.Exit();
        }

        /// <summary>
        /// Public, so a caller can re-arm the cleanup event before starting a new wait. Otherwise a
        /// signal left over from an earlier cleanup would release the new waiter at once.
        /// </summary>
        public void ResetCleanupSessionCompletedEvent()
        {
            Obrotro.Utils.Diagnostics.FunctionTrace ft = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                if (CleanupSessionCompletedEvent.Reset())
                    ft.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.Info4, "Succeeded to reset CleanupSessionCompletedEvent");
                else
                    ft.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.Alarm, "Failed to reset CleanupSessionCompletedEvent");
            }
            catch (Exception exception)
            {
                ft.Except(exception);
            }
            ft.Exit();
        }
        #endregion
        #region Start/Stop

        /// <summary>
        /// The base machine starts first and the display manager second. Both Start and Stop use
        /// this same order.
        /// </summary>
        public override void Start()
        {
            Obrotro.Utils.Diagnostics.FunctionTrace ft = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            base.Start();

            _displayManager.Start();

            ft.Exit();
        }

        public override void Stop()
        {
            Obrotro.Utils.Diagnostics.FunctionTrace ft = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // The base machine stops before the display manager does. The token handle is closed
            // last, after both have stopped.
            base.Stop();

            _displayManager.Stop();

            // The zero check skips sessions where no token was ever stored and makes repeated Stop
            // calls harmless.
            if (_userTokenHandle != IntPtr.Zero)
            {
                // Closing the handle ends this object's ownership of it. Anyone still holding a
                // copy of UserTokenHandle now has a closed handle.
                Obrotro.Utils.Kernel32.Kernel32.CloseHandle(_userTokenHandle);
                _userTokenHandle = IntPtr.Zero;
            }

            ft.Exit();
        }

        #endregion

        #region Protected Properties and Methods

        /// <summary>
        /// A plain flag with no side effects. Setting it does not change state by itself; code that
        /// reads it decides what happens.
        /// </summary>
        public bool BrokeredRemoteSessionWaitForAuthenticator
        {
            get { return _brokeredRemoteSessionWaitForAuthenticator; }
            set { _brokeredRemoteSessionWaitForAuthenticator = value; }
        }

        protected DisplayManager DisplayManager
        {
            get { return _displayManager; }
        }

        /// <summary>
        /// Publishes the key in two ways: as the CtxSessionKey setting under the numeric session
        /// id, and through WriteSessionKey, which links the key to the id. If the first write
        /// throws, the second is skipped.
        /// </summary>
        protected void SessionParametersSetSessionKey()
        {
            Obrotro.Utils.Diagnostics.FunctionTrace ft = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            ft.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.Info3, "SessionId: {0} SessionKey: {1}", SessionId, SessionKey);

            try
            {
                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "CtxSessionKey", SessionKey.ToString());
                Obrotro.GroupPolicy.Accessors.PolicyWriter.WriteSessionKey(SessionKey, SessionId);
            }
            catch (Exception e)
            {
                ft.Except(e);
            }
            ft.Exit();
        }


        /// <summary>
        /// Stores the protocol enum as the ProtocolType setting. The New*Info methods choose Ica
        /// for remote sessions and Console for console sessions.
        /// </summary>
        protected void SessionParametersSetProtocol(Obrotro.Ica.Protocol protocol)
        {
            Obrotro.Utils.Diagnostics.FunctionTrace ft = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            ft.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.Info3, "SessionId: {0} SessionKey: {1} Protocol: {2}", SessionId, SessionKey, protocol);

            try
            {
                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "ProtocolType", protocol);

            }
            catch (Exception e)
            {
                ft.Except(e);
            }
            ft.Exit();
        }


        /// <summary>
        /// Writes the given state on every call, so the stored value reflects whichever call ran
        /// most recently.
        /// </summary>
        protected void SessionParametersSetSessionState(Obrotro.Ica.Session_State sessionState)
        {
            Obrotro.Utils.Diagnostics.FunctionTrace ft = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            ft.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.Info3, "SessionId: {0} SessionKey: {1} SessionState: {2}", SessionId, SessionKey, sessionState);

            try
            {
                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "SessionState", sessionState);
            }
            catch (Exception e)
            {
                ft.Except(e);
            }
            ft.Exit();
        }


        /// <summary>
        /// Writes whatever values the properties hold right now. If Username, Domain or UserSid
        /// have not been set, empty strings are stored, so callers should fill them in first.
        /// </summary>
        protected void SessionParametersSetUserInfo()
        {
            Obrotro.Utils.Diagnostics.FunctionTrace ft = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            ft.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.Info3, "SessionId: {0} SessionKey: {1}", SessionId, SessionKey);

            try
            {
                // The three writes are separate. If one throws, the writes before it stay in place
                // and the ones after it are skipped.
                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "UserSid", UserSid);
                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "UserName", Username);
                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "DomainName", Domain);
            }
            catch (Exception e)
            {
                ft.Except(e);
            }
            ft.Exit();
        }

        protected void SessionParametersSetUserLogonTime()
        {
            Obrotro.Utils.Diagnostics.FunctionTrace ft = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            ft.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.Info3, "SessionId: {0} SessionKey: {1}", SessionId, SessionKey);

            try
            {
                DateTime dt = DateTime.UtcNow;
                // The fields are in UTC and are not zero-padded. For example, month 3, day 5 and
                // time 9:07:02 become the fields 3,5,9,7,2 after the year.
                string UserLogonTime = string.Format("{0},{1},{2},{3},{4},{5}", dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "UserLogonTime", UserLogonTime);
            }
            catch (Exception e)
            {
                ft.Except(e);
            }
            ft.Exit();
        }

        /// <summary>
        /// The bool is stored as the integer 1 for true and 0 for false.
        /// </summary>
        protected void SessionParametersSetSessionInPreLogoff(bool sessionInPreLogoff)
        {
            Obrotro.Utils.Diagnostics.FunctionTrace ft = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            ft.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.Info3, "SessionId: {0} SessionKey: {1} SessionInPreLogoff: {2}", SessionId, SessionKey, sessionInPreLogoff);

            try
            {
                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "SessionInPreLogoff", sessionInPreLogoff ? 1 : 0);
            }
            catch (Exception e)
            {
                ft.Except(e);
            }
            ft.Exit();
        }

        /// <summary>
        /// Reads client and connection values through a new accessor, created with a local lock and
        /// a volatile cache, and copies each value into the session parameters for SessionId. If
        /// any read or write throws, the remaining settings are not written, but earlier ones are
        /// kept.
        /// </summary>
        protected void SessionParametersSetRemoteConsoleInfo()
        {
            Obrotro.Utils.Diagnostics.FunctionTrace ft = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            ft.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.Info3, "SessionId: {0} SessionKey: {1}", SessionId, SessionKey);

            try
            {
                Obrotro.ICA.PicaSessionParametersAccessors accessors =
                    new Obrotro.ICA.PicaSessionParametersAccessors(Obrotro.GroupPolicy.Accessors.LockSetting.Local,
                                                                  Obrotro.GroupPolicy.Accessors.CacheSetting.Volatile);

                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "ClientName", accessors.ClientName);
                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "ClientAddress", accessors.ClientAddress);
                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "ClientBuildNumber", accessors.ClientBuildNumber);
                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "ClientVersion", accessors.ClientVersion);
                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "ClientHardwareId", accessors.ClientHardwareId);
                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "ClientAddressFamily", accessors.ClientAddressFamily);
                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "ClientProductId", accessors.ClientProductId);
                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "EncryptionLevel", accessors.EncryptionLevel);
                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "HRes", accessors.HRes);
                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "VRes", accessors.VRes);
                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "WorkDirectory", accessors.WorkDirectory);
                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "UIModuleVersionH", accessors.UIModuleVersionH);
                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "UIModuleFlags", accessors.UIModuleFlags);
                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "UIPreferredIconBPP", accessors.UIPreferredIconBPP);
                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "PublishedName", accessors.PublishedName);
                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "WanScalersPresent", accessors.WanScalersPresent);
                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "IsNsapAllowed", accessors.IsNsapAllowed);
                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "ConnectedViaIpAddress", accessors.ConnectedViaIpAddress);
                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "ConnectedViaIpAddressFamily", accessors.ConnectedViaIpAddressFamily);
                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "ConnectionId", accessors.ConnectionId);

                // TransactionID is written only when it is non-empty. When it is empty, any value
                // already stored for the session is left unchanged.
                if (!String.IsNullOrEmpty(accessors.TransactionID))
                    Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "TransactionID", accessors.TransactionID);

                Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "IsPublishedApp", accessors.IsPublishedApp);

                // InitialProgram and DesktopName are mutually exclusive. A published app stores
                // the program name and clears DesktopName. Otherwise the same value is stored as
                // DesktopName and InitialProgram is cleared.
                if (accessors.IsPublishedApp)
                {
                    Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "InitialProgram", accessors.InitialProgram);
                    Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "DesktopName", string.Empty);
                }
                else
                {
                    Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "InitialProgram", string.Empty);
                    Obrotro.GroupPolicy.Accessors.PolicyWriter.SetSetting(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId, "DesktopName", accessors.InitialProgram);
                }
            }
            catch (Exception e)
            {
                ft.Except(e);
            }
            ft.Exit();
        }

        /// <summary>
        /// Fixed order: key, then Ica protocol, then user info, then remote-specific info. Each
        /// helper catches its own errors, so one failure does not stop the steps after it, and this
        /// outer catch seldom runs.
        /// </summary>
        public void SessionParametersNewRemoteSessionInfo()
        {
            Obrotro.Utils.Diagnostics.FunctionTrace ft = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            ft.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.Info3, "SessionId: {0} SessionKey: {1}", SessionId, SessionKey);

            try
            {
                SessionParametersSetSessionKey();
                SessionParametersSetProtocol(Obrotro.Ica.Protocol.Ica);
                SessionParametersSetUserInfo();
                SessionParametersSetRemoteSessionInfo();
            }
            catch (Exception e)
            {
                ft.Except(e);
            }
            ft.Exit();
        }

        /// <summary>
        /// Runs the same sequence as SessionParametersNewRemoteSessionInfo but with the Console
        /// protocol and the console-specific last step. User properties must already be set before
        /// this is called.
        /// </summary>
        public void SessionParametersNewConsoleInfo()
        {
            Obrotro.Utils.Diagnostics.FunctionTrace ft = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            ft.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.Info3, "SessionId: {0} SessionKey: {1}", SessionId, SessionKey);

            try
            {
                SessionParametersSetSessionKey();
                SessionParametersSetProtocol(Obrotro.Ica.Protocol.Console);
                SessionParametersSetUserInfo();
                SessionParametersSetConsoleInfo();
            }
            catch (Exception e)
            {
                ft.Except(e);
            }
            ft.Exit();
        }

        /// <summary>
        /// Only traces entry and exit, with the ids. It writes no parameters.
        /// </summary>
        protected void SessionParametersSetRemoteSessionInfo()
        {
            Obrotro.Utils.Diagnostics.FunctionTrace ft = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            ft.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.Info3, "SessionId: {0} SessionKey: {1}", SessionId, SessionKey);

            ft.Exit();
        }

        /// <summary>
        /// Only traces entry and exit, with the ids. It writes no parameters.
        /// </summary>
        protected void SessionParametersSetConsoleInfo()
        {
            Obrotro.Utils.Diagnostics.FunctionTrace ft = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            ft.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.Info3, "SessionId: {0} SessionKey: {1}", SessionId, SessionKey);

            ft.Exit();
        }

        /// <summary>
        /// Clears every per-session setting except the published key mapping, so SessionKey can
        /// still be looked up until SessionParametersDestroySessionKey runs.
        /// </summary>
        protected void SessionParametersDestroyAllExceptSessionKey()
        {
            Obrotro.Utils.Diagnostics.FunctionTrace ft = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            ft.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.Info3, "SessionId: {0} SessionKey: {1}", SessionId, SessionKey);
            // Must run before CleanRegistry. DeleteConnectionId reads the ConnectionId stored
            // under the session key, and that value is gone once the session's settings are
            // cleaned.
            DeleteConnectionId(SessionId);
            try
            {
                // An IOException from this call is swallowed without any trace. All other
                // exceptions are logged. In both cases the method returns normally.
                Obrotro.GroupPolicy.Accessors.PolicyWriter.CleanRegistry(typeof(Obrotro.Ica.SessionParametersAccessors), SessionId);
            }
            // If the exception has IOException class, followingly the IO errors (such as network errors) in 
            // accessing the stream are caught and ignored.
            catch (System.IO.IOException)
            {
            }
            catch (Exception e)
            {
                ft.Except(e);
            }

            ft.Exit();
        }

        /// <summary>
        /// Removes the link between the key and the session through DeleteSessionKey. It also
        /// clears the connection id entry first, so calling it after
        /// SessionParametersDestroyAllExceptSessionKey is harmless.
        /// </summary>
        protected void SessionParametersDestroySessionKey()
        {
            Obrotro.Utils.Diagnostics.FunctionTrace ft = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            ft.Log(Obrotro.Utils.Diagnostics.FunctionTraceLevel.Info3, "SessionId: {0} SessionKey: {1}", SessionId, SessionKey);

            DeleteConnectionId(SessionId);
            try
            {
                // The deletion uses the current SessionKey. If a subclass has replaced the key
                // since publishing, the old published key is not deleted.
                Obrotro.GroupPolicy.Accessors.PolicyWriter.DeleteSessionKey(SessionKey);
            }
            // If the exception has IOException class, followingly the IO errors (such as network errors) in 
            // accessing the stream are caught and ignored.
            catch (System.IO.IOException)
            {
            }
            catch (Exception e)
            {
                ft.Except(e);
            }
            ft.Exit();
        }

        /// <summary>
        /// Finds the connection id recorded for the session and deletes the value with that name
        /// from the shared CtxConnections key. If the session key or its ConnectionId value is
        /// missing, nothing is deleted.
        /// </summary>
        protected void DeleteConnectionId(int sessionId)
        {
            string loggedConnId = "";
            string sessionIdStr = sessionId.ToString();
            // The path is built from the decimal session id, for example session 5 gives
            // SOFTWARE\Obrotro\ICA\Session\5\Connection.
            string registryPath = "SOFTWARE\\Obrotro\\ICA\\Session\\" + sessionIdStr + "\\Connection";

            Obrotro.Utils.Diagnostics.FunctionTrace ft = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            {
                try
                {
                    object loggedConnIdRaw = null;
                    // Opened through Registry.LocalMachine, so the registry view follows the
                    // process bitness. CopyRegistryKeyHKLM64, by contrast, always uses the 64-bit
                    // view.
                    using (Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryPath, Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree))
                    {
                        if (registryKey != null)
                        {
                            // Read logged ConnectionId from registry before it gets deleted
                            loggedConnIdRaw = registryKey.GetValue("ConnectionId");
                            if (loggedConnIdRaw != null)
                                loggedConnId = loggedConnIdRaw.ToString();
                        }
                    }
                    using (Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Obrotro\\ICA\\Session\\CtxConnections", Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree))
                    {
                        // The deletion is tried only when the raw value existed. The stored
                        // connection id is used as the value name to delete.
                        if (registryKey != null && loggedConnIdRaw != null)
                        {
                            // DeleteValue throws when no value has that name. The catch below logs
                            // the exception and the method returns normally.
                            registryKey.DeleteValue(loggedConnId);
                        }
                    }
                }
                catch (Exception exception)
                {
                    ft.Except(exception);
                }
            }
        }

        /// <summary>
        /// Recursive deep copy within the 64-bit view of HKLM, so it behaves the same from 32-bit
        /// and 64-bit processes. Exceptions are not caught here; they go to the caller.
        /// </summary>
        private static void CopyRegistryKeyHKLM64(string srcKey, string destKey)
        {
            Obrotro.Utils.Diagnostics.FunctionTrace ft = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            using (Microsoft.Win32.RegistryKey rkSrc = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(srcKey, false))
            {
                // A missing source key is only logged, so copying from an absent key does nothing
                // and does not throw.
                if (rkSrc != null)
                {
                    // CreateSubKey opens the destination key if it exists and creates it if not.
                    // Values with the same name are overwritten, and extra values already in the
                    // destination are kept.
                    using (Microsoft.Win32.RegistryKey rkDest = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).CreateSubKey(destKey))
                    {
                        if (rkDest != null)
                        {
                            foreach (var name in rkSrc.GetValueNames())
                            {
                                var val = rkSrc.GetValue(name);
                                // Each value's registry kind is read and written back with it, so
                                // DWORD, binary and multi-string values keep their types in the
                                // copy.
                                var kind = rkSrc.GetValueKind(name);
                                rkDest.SetValue(name, val, kind);
                            }

                            foreach (var subkeyName in rkSrc.GetSubKeyNames())
                            {
                                // Paths are joined with a backslash, so a source key with subkey A
                                // is copied to destKey\A, and deeper levels repeat the same way.
                                CopyRegistryKeyHKLM64(srcKey + @"\" + subkeyName, destKey + @"\" + subkeyName);
                            }
                        }
                    }
                }
                else
                {
                    ft.Log("RegKey not found");
                }
            }
        }
        
        /// <summary>
        /// Copies the per-session Telemetry and OptionalTelemetry keys, which are keyed by numeric
        /// session id, to a location keyed by the session GUID string, so the flags are kept apart
        /// from the numeric id. For example, sessionId 3 copies
        /// Software\Obrotro\Ica\Session\3\Telemetry to
        /// Software\Obrotro\Ica\Session\Telemetry\&lt;guid&gt;\Telemetry.
        /// </summary>
        protected void CopyFeatureUsageFlagKeys(int sessionId, string sessionGuidStr)
        {
            // Both copies share one try block. If the Telemetry copy throws, the OptionalTelemetry
            // copy is skipped. A missing source key only logs and does not throw.
            Obrotro.Utils.Diagnostics.FunctionTrace ft = Obrotro.Utils.Diagnostics.FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            string sessionKeyBase = @"Software\Obrotro\Ica\Session";

            try
            {
                // Telemetry
                string srcPath = string.Format(@"{0}\{1}\Telemetry", sessionKeyBase, sessionId);
                // The session GUID string is placed directly into the path, so its format decides
                // the destination key name.
                string dstPath = sessionKeyBase + @"\Telemetry\" + sessionGuidStr + @"\Telemetry";
                CopyRegistryKeyHKLM64(srcPath, dstPath);

                // OptionalTelemetry
                srcPath = string.Format(@"{0}\{1}\OptionalTelemetry", sessionKeyBase, sessionId);
                dstPath = sessionKeyBase + @"\Telemetry\" + sessionGuidStr + @"\OptionalTelemetry";
                // The copy goes to a sibling OptionalTelemetry key under the same GUID key as the
                // Telemetry copy.
                CopyRegistryKeyHKLM64(srcPath, dstPath);
            }
            catch (Exception e)
            {
                ft.Except(e);
            }
            finally
            {
                ft.Exit();
            }
        }
        #endregion
    }

    #endregion
}
