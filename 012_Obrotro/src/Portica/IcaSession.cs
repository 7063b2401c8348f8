/*
 * Runs one accepted ICA connection for a single Windows session, from accept through teardown.
 * Initialize walks a fixed chain of steps, and each step runs only while every earlier one has
 * succeeded: command channel, monitor thread, accept, session ID, Thinwire settings, client data,
 * keep-alive, display switch. On failure it puts the display back to local. A dedicated thread in
 * Main waits on an array of events indexed by EventType and handles commands, timeouts, user
 * disconnects and device attachments, while OnCommand handles command-channel packets such as
 * broken connection, redraw and session-reliability suspend and resume. Timer, worker and
 * thread-pool threads share _shutdown, the session ID and _events (guarded by _eventsLock) with
 * that thread. SafeDisposeObj stops the thread before releasing handles, channels, the stack and
 * the connection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using CtxNsapProv = Obrotro.GalretiaNsap.GalretiaNsapProv;
using Obrotro.GroupPolicy.Accessors;
using Obrotro.GroupPolicy.GpfxObjects;
using Obrotro.Ica;
using Obrotro.ICA;
using Obrotro.Portica.Base;
using Obrotro.Portica.Configuration;
using Obrotro.Portica.ICA;
using Obrotro.Portica.Interop;
using Obrotro.StackControlCallback;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;

namespace Obrotro.Portica
{
    /// <summary>
    /// Holds the connection, stack and command channel passed to the constructor and releases them
    /// in SafeDisposeObj. Credentials read from the stack can be handed out through
    /// TakeOwnershipOfCredentials and handed back through GiveupOwnershipOfCredentials.
    /// </summary>
    internal class IcaSession : SafeDispose
    {
        #region Definitions
        /// <summary>
        /// Signature of the ConnectionBroke event. SetBrokenReason raises it with the reason the
        /// stack reports, and Main raises it with BROKENCLASS.Disconnect when the disconnect event
        /// is signalled.
        /// </summary>
        public delegate void BrokenConnection(BrokenCnxnArgs args);

        public delegate void EventDelegate();

        /// <summary>
        /// Lifecycle kept in _initState. Initialize moves Constructed to ActiveNormal or ActiveAcr,
        /// and SetSessionFullyInitialized moves either of those to FullyInitialized.
        /// SessionInitialized and AcrConnection only read these values, so AcrConnection turns
        /// false once the session is fully initialized.
        /// </summary>
        private enum SetupState
        {
            Constructed = 0,
            ActiveNormal = 1,   // accept complete refers to current connection                                          
            ActiveAcr = 2,  // accept complete refers to previous connection  
            FullyInitialized = 3   // broker assigned and published desktops launched
        }

        /// <summary>
        /// Each value is the index of its wait handle in _events, so Main casts the index returned
        /// by WaitAny straight to this enum. The order must match the slots filled in the
        /// constructor. KeyboardAttached and MouseAttached must stay last, because
        /// SetPendingShutdown trims the array to the slots before KeyboardAttached.
        /// </summary>
        private enum EventType
        {
            Shutdown,
            LocalSAS,
            Command,
            ConnectionTimeOut,
            IdleTimeOut,
            Disconnect,
            KeyboardAttached,
            MouseAttached,

            /// <summary>
            /// Not an event; it sizes the _events array, one slot for each member above it (eight).
            /// </summary>
            EventCount
        }

        /// <summary>
        /// Bit flags for the UIModuleFlags session setting. In this class InitClientData writes
        /// only UI_C2H_SEAMLESS (0x10, that is 16), and only when the client reports seamless
        /// support; the other bits are never set here.
        /// </summary>
        [Flags]
        public enum UiModuleFlags
        {
            UI_C2H_DISABLE_SOUND = 0x01,
            UI_C2H_RECONNECT = 0x02,
            UI_C2H_DISABLE_CAD = 0x04,
            UI_C2H_PROMPT_PASSWD = 0x08,
            UI_C2H_SEAMLESS = 0x10,
            UI_C2H_WIN_KEYS = 0x20,
            UI_C2H_SGCONNECTION = 0x40,

            UI_C2H_CT_SMARTCARD = 0x800,
            UI_C2H_CT_AADLOGONTICKET = 0x1000,
            UI_C2H_CT_RCG = 0x2000,
        }

        /// <summary>
        /// Pairs a Thinwire configuration name with its built-in default. InitializeThinwire copies
        /// the defaults in array order into a uint array and then overrides entries from policy or
        /// configuration, so the position of each entry matters.
        /// </summary>
        private struct TW_PARAMETER
        {
            public string configName;
            public uint defaultValue;

            public TW_PARAMETER(string name, uint value)
            {
                configName = name;
                defaultValue = value;
            }
        }

        #endregion

        #region Constants

        /// <summary>
        /// Marks an initial program that names a published application; a long name is additionally
        /// wrapped in double quotes after the '#'. ParsePublishedName uses both characters to cut
        /// out the name.
        /// </summary>
        private const char CTX_APP_DELIMITER = '#';
        private const char CTX_APP_DELIMITER_LFN = '"';

        /// <summary>
        /// Configuration names for each Thinwire setting. ShimGetNumberValue matches some of them
        /// by exact, case-sensitive string comparison, so renaming a constant changes which values
        /// come from group policy.
        /// </summary>
        private const string THIN16_MINCOUNT128B = "MinCount128B";
        private const string THIN16_MINCOUNT512B = "MinCount512B";
        private const string THIN16_MAXCOUNT128B = "MaxCount128B";
        private const string THIN16_MAXCOUNT512B = "MaxCount512B";
        private const string THIN16_PERCENTCACHESUBSET = "PercentCacheSubset";
        private const string THIN16_PERCENTMAXBITMAPSIZE = "PercentMaxBitmapSize";
        private const string THIN16_MINTINYCACHESIZE = "MinTinyCacheSize";
        private const string THIN16_FOXPROSLOWDIALOGPAINTINGFIX = "FoxProSlowDialogPaintingFix";
        private const string THIN16_MSOFFICE97ASSISTANTFIX = "MSOffice97AssistantFix";
        private const string THIN16_ICATHINWIREFLAGS = "ThinWireFlags";
        private const string THIN16_MAXLVBMEM = "MaxLVBMem";
        private const string THIN16_MAXLARGELVBMEM_SIZE = "MaxLargeLVBMemSize";
        private const string THIN16_MAXLARGELVBMEM_NUM = "MaxLargeLVBMemNum";
        private const string THIN16_MAX_FRAMES_PER_SECOND = "MaxFramesPerSecond";
        private const string THIN16_PERSTCACHE_BANDWIDTH_THRESHOLD_INBITSPS = "PerstCacheBandwidthThresholdInbps";
        /// <summary>
        /// Equals the position of the persistent cache threshold entry in _twParams (the fifteenth
        /// entry, index 14).
        /// </summary>
        private const uint THIN16_PERSTCACHE_BANDWIDTH_THRESHOLD_INBITSPS_REGISTRY_SETTING = 14;
        private const uint DEFAULT_THIN16_PERSTCACHE_BANDWIDTH_THRESHOLD_INBITSPS = 3000000; // default 3.0 Mbps
        /// <summary>
        /// Buffer size for the command channel and also for the short-lived keyboard channel that
        /// Initialize opens when the keyboard type changes.
        /// </summary>
        private const uint CommandBufferSize = 4096;

        /// <summary>
        /// Buffer size for the CTXTW channel that InitializeThinwire and SetThinwire each open and
        /// dispose.
        /// </summary>
        private const uint ThinwireBufferSize = 16384;

        /// <summary>
        /// Win32 ERROR_MORE_DATA. RetrieveClientModuleData treats it as the signal to retry once
        /// with the size the stack reported.
        /// </summary>
        private const uint ERROR_MORE_DATA = 234;

        /// <summary>
        /// Result codes placed in ICA_AAD_SSON_INFO.Result. The start-failed code covers a worker
        /// that could not start, shutdown, timeout and unexpected waits. The busy code covers a
        /// request already pending and no console session.
        /// </summary>
        private const int AADNonceResultStartFailed = 1359;
        private const int AADNonceResultBusy = 1366;

        /// <summary>
        /// Machine-wide name of the user disconnect event. SetDisconnectEventForUser creates it
        /// with a DACL that lets the logged-on user set it, and TriggerDisconnect opens it by name
        /// to end the session.
        /// </summary>
        public const string DISCONNECT_EVENT_NAME = "Global\\PicaDisconnectEvent";

        /// <summary>
        /// Name used once SetDisconnectEventForUser replaces _cdmWaitBind; AsyncBindVCD sets
        /// whichever handle is current after virtual-channel drivers are configured and bound.
        /// </summary>
        private const string CDM_BIND_WAIT = @"Global\CTX_PORTICA_CDM_BIND_WAIT_EVENT";

        /// <summary>
        /// Milliseconds that Shutdown waits for the session thread before aborting it. The
        /// constructor may override the value from configuration.
        /// </summary>
        private readonly uint _ShutdownTimeout = 2000;

        /// <summary>
        /// Written by Shutdown, Main and OnCommand, and read on the session thread, the command
        /// path and by callers of OnCommand. Main checks it both before and after each wait, and
        /// OnCommand returns its negation.
        /// </summary>
        private volatile bool _shutdown = false;
        /// <summary>
        /// Set by DisableDriver before its IOCTL, so a BROKEN_CONNECTION packet that the stack
        /// sends in reply is logged and ignored instead of raising ConnectionBroke.
        /// </summary>
        private volatile bool _disableDriverRequested = false;
        /// <summary>
        /// Thread running Main. Initialize starts it, and Shutdown joins it or aborts it and then
        /// clears the field.
        /// </summary>
        private volatile Thread _sessionThread = null;
        private SetupState _initState = SetupState.Constructed;
        /// <summary>
        /// Wait handles indexed by EventType. Main waits on the whole array under _eventsLock, and
        /// SetDisconnectEventForUser and SetPendingShutdown replace a slot or shrink the array
        /// under the same lock.
        /// </summary>
        private EventWaitHandle[] _events = null;
        /// <summary>
        /// Main holds this lock for the length of each wait (up to one second), so
        /// SetDisconnectEventForUser and SetPendingShutdown can block for about that long.
        /// </summary>
        private object _eventsLock = null;
        private IcaConnection _connection = null;
        private IcaClientStack _stack = null;

        private VirtualChannel _vcCommand = null;
        /// <summary>
        /// Set just before SetThinwire in Initialize; SafeDisposeObj then calls DisableGraphics on
        /// the stack before disposing it.
        /// </summary>
        private bool _enabledGraphics = false;
        /// <summary>
        /// True once NotifyNewSession has queued channel binding. It stops a second bind and tells
        /// SafeDisposeObj to unbind the session's channels.
        /// </summary>
        private bool _Bound = false;
        /// <summary>
        /// Session recording support, read from the SmAudAllowed registry value in Initialize.
        /// While it is false, every CtxSr method returns false without calling the stack.
        /// </summary>
        private bool _enabledCtxSr = false;

        /// <summary>
        /// Client settings read from the stack in InitClientData and read again on
        /// CONNECTION_RESUME. GetClientId, IsClientSameAsServer and SetClientDetails use it.
        /// </summary>
        private PICADDAPI_CONFIG _clientConfig;
        /// <summary>
        /// Filled from the stack by InitClientData and serialized into the monitor layout IOCTL by
        /// SetThinwire, so InitClientData must run first.
        /// </summary>
        private ICA_TW_MONITOR_LAYOUT_INFO _clientMonLayout;

        private WANSCALER_QUERY_OPTIMIZED_OUTBUF _sessionWanScalerConfig;
        /// <summary>
        /// Starts as an empty array and is replaced only by RetrieveClientModuleData.
        /// </summary>
        private byte[] _clientModuleData = new byte[0];
        /// <summary>
        /// Credentials obtained from the stack in InitClientData. This session owns them until
        /// TakeOwnershipOfCredentials hands them out; SafeDisposeObj disposes them only if they are
        /// still held.
        /// </summary>
        private ClientCredentials _credentials = null;

        //store the Thinwire parameters from the registry.
        private static TW_PARAMETER[] _twParams = null;

        // Tracking variables for Connection and Idle Session Timer
        private ulong _connectionTimeOut = 0;
        /// <summary>
        /// Set when the connection warning dialog has been shown. From then on TimerHandler stops
        /// resetting the idle warning flag on recent input.
        /// </summary>
        private bool _ConnectionTimerWarningTriggered = false;
        /// <summary>
        /// Connection timeouts of 180000 ms (3 minutes) or less never get a warning. Longer ones
        /// warn while more than 90000 ms and at most 150000 ms remain, using the two limits below.
        /// </summary>
        private const ulong MinimumConnectionTimerWarningMessage = 180000;
        private const ulong ConnectionTimerWarningUpperLimit = 150000;
        private const ulong ConnectionTimerWarningLowerLimit = 90000;
        /// <summary>
        /// Idle timeout in milliseconds, after InitializeConnectionTimers converts the policy's
        /// minutes; it is compared with the stack's time since last input.
        /// </summary>
        private ulong _idleTimeOut = 0;
        /// <summary>
        /// Keeps the idle warning from appearing twice in one idle stretch. It is reset when input
        /// is newer than SessionTimerIntervalOverlap.
        /// </summary>
        private bool _IdleTimerWarningTriggered = false;
        private bool _idleTimerEnabled = false;
        private bool _connectionTimerEnabled = false;
        /// <summary>
        /// UTC time at which InitializeConnectionTimers enabled the connection timer. The
        /// connection timeout counts from here regardless of user input.
        /// </summary>
        private DateTime _sessionStartTime;
        /// <summary>
        /// One-shot timer (AutoReset false) that TimerHandler restarts when it finishes. Because of
        /// this, a handler that sits in a modal warning dialog does not overlap with the next tick.
        /// </summary>
        private System.Timers.Timer _sessionTimer = null;
        /// <summary>
        /// Cleared when a timeout fires and during disposal. TimerHandler does nothing while it is
        /// false.
        /// </summary>
        private volatile bool _sessionTimerActive = false;
        private const double SessionTimerInterval = 60000.0;                // one minute
        /// <summary>
        /// If the last input is newer than this, a fresh idle stretch is assumed and the idle
        /// warning may be shown again. The value is one tick interval plus twenty seconds.
        /// </summary>
        private const double SessionTimerIntervalOverlap = 80000.0;         // one minute with twenty seconds

        /// <summary>
        /// Policy intervals below one minute, including 0, are raised to one minute, which is 60000
        /// ms after conversion.
        /// </summary>
        private const long MinimumTimerInterval = 1L;
        /// <summary>
        /// The same three idle thresholds as for the connection timer; an idle timeout of 3 minutes
        /// or less gets no warning.
        /// </summary>
        private const ulong MinimumIdleTimerWarningMessage = 180000;
        private const ulong IdleTimerWarningUpperLimit = 150000;
        private const ulong IdleTimerWarningLowerLimit = 90000;
        /// <summary>
        /// Upper clamp in minutes, applied before conversion to milliseconds. Even at this limit
        /// the product with 60000 fits in a ulong.
        /// </summary>
        private const ulong MaximumTimerInterval = 15372286728;             // 15,372,286,728 minutes
        /*
         * A DateTime struct holds its time fraction as the number of 1/10,000,000 of a second (100 nanosecond-long "ticks"). 
         * A 64-bit signed long gives 922,337,203,685,477,580 ticks before it will wrap around. 
         * The maximum positive value is therefore 9,223,372,036,854,775,807 ticks. 
         * This is precisely 15,372,286,728 minutes. 
         */

        private IPAddress _RemoteIPAddr;

        private Guid _SessionKey;

        /// <summary>
        /// Windows session ID. It is set in Initialize and NotifyNewSession and used in every
        /// session IOCTL, event name, NSAP value and per-session setting.
        /// </summary>
        private uint _SessionID;

        /// <summary>
        /// Set in InitClientData from the broker's answer. It selects application or desktop values
        /// in session settings and in the client data that SetClientDetails sends.
        /// </summary>
        private bool _isPublishedApp = false;

        /// <summary>
        /// Broker launch information for a published application, fetched in InitClientData;
        /// IsUserAllowedToLaunchApp reads its AllowedUsers.
        /// </summary>
        private AppLaunchInfo2 _appLaunchInfo;

        /// <summary>
        ///     Controls CDM binding in ICA stack initialization.
        /// </summary>
        private EventWaitHandle _cdmWaitBind;

        /// <summary>
        /// Named manual-reset events that session-reliability consumers can wait on.
        /// CONNECTION_SUSPEND sets suspend and resets resume, and CONNECTION_RESUME does the
        /// reverse.
        /// </summary>
        private EventWaitHandle _connectionSuspend;
        private EventWaitHandle _connectionResume;

        /// <summary>
        /// Bit in the ICA wrappers value returned by the stack; IsCgpUsed tests it.
        /// </summary>
        private const uint ICA_WRAPPER_CGP = 0x01;
        private const uint ICA_WRAPPER_NONE = 0x00;
        #endregion

        #region Fields

        /// <summary>
        /// Raised with the reason from the stack's ICA_BROKEN_CONNECTION packet, or with
        /// BROKENCLASS.Disconnect when the user disconnect event fires in Main.
        /// </summary>
        public event BrokenConnection ConnectionBroke;

        /// <summary>
        /// Stays Unknown until SetBrokenReason parses a BROKEN_CONNECTION packet.
        /// </summary>
        private BROKENCLASS _brokenReason = BROKENCLASS.Unknown;

        // AAD SSON state management
        private volatile Thread _aADNonceRequestWorkerThread = null;
        /// <summary>
        /// Milliseconds the AAD worker waits for the console session's SessionAgent to register
        /// before reporting failure.
        /// </summary>
        private const Int32 AADNonceRequestSessionAgentTimeout = 30000;
        /// <summary>
        /// Manual-reset event. StopAADNonceRequestWorker signals it to cut a pending wait short,
        /// and it is reset before each new worker starts and when a worker finishes.
        /// </summary>
        private EventWaitHandle _aADNonceRequestWorkerStopEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

        #endregion

        #region Constructor
        /// <summary>
        ///     Create an acccepted endpoint for an ica connection
        /// </summary>
        /// <param name="connection">connection for this stack</param>
        /// <param name="stack">stack to connect to the connection</param>
        public IcaSession(IcaConnection connection, IcaClientStack stack, IPAddress RemoteIPAddr, Guid sessionKey)
        {
            // Reads the shutdown timeout, stores the inputs, creates the command channel, and then
            // builds every wait handle. Any failure while building the handles is rethrown as a
            // PorticaException, so no instance is returned with a partly built _events array.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _initState = SetupState.Constructed;
            // Overrides the 2000 ms default only when configuration holds a value. Assigning the
            // readonly field by ref is allowed because this is the constructor.
            Singleton<ConfigurationManager>.Instance.GetNumberValue(ConfigPortica.ThreadShutdownTimeout, ref _ShutdownTimeout);

            _connection = connection;
            _stack = stack;
            _RemoteIPAddr = RemoteIPAddr;
            _SessionKey = sessionKey;

            // The command channel must exist before the event array, because its Event fills the
            // Command slot.
            _vcCommand = new VirtualChannel(CHANNELCLASS.COMMAND, OnCommand, CommandBufferSize);

            try
            {
                // Slots follow EventType. Shutdown, LocalSAS and both timeouts are auto-reset, so
                // each signal is consumed by a single WaitAny. Disconnect starts as an unnamed
                // manual-reset placeholder until SetDisconnectEventForUser replaces it.
                _events = new EventWaitHandle[(int)EventType.EventCount];
                _events[(int)EventType.Shutdown] = new EventWaitHandle(false, EventResetMode.AutoReset);
                // Creates or opens the machine-wide SAS event, so another process can report a
                // local secure attention sequence, which ends the session loop.
                _events[(int)EventType.LocalSAS] = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\PicaSASEvent");
                _events[(int)EventType.Command] = _vcCommand.Event;
                _events[(int)EventType.ConnectionTimeOut] = new EventWaitHandle(false, EventResetMode.AutoReset);
                _events[(int)EventType.IdleTimeOut] = new EventWaitHandle(false, EventResetMode.AutoReset);
                _events[(int)EventType.Disconnect] = new EventWaitHandle(false, EventResetMode.ManualReset);
                // Both device events must already exist. If either is missing, OpenExisting throws
                // WaitHandleCannotBeOpenedException and construction fails.
                _events[(int)EventType.KeyboardAttached] = EventWaitHandle.OpenExisting("Global\\PicaKeyboardAttachedEvent");
                _events[(int)EventType.MouseAttached] = EventWaitHandle.OpenExisting("Global\\PicaMouseAttachedEvent");
                // Manual-reset, so that once AsyncBindVCD sets it every waiter passes, not just
                // the first.
                _cdmWaitBind = new EventWaitHandle(false, EventResetMode.ManualReset);
            }
            catch (WaitHandleCannotBeOpenedException e)
            {
                t.Except(e);
                throw new PorticaException("Events initialization: WaitHandleCannotBeOpenedException");
            }
            catch (IOException e)
            {
                t.Except(e);
                throw new PorticaException("Events initialization: IOException");
            }
            catch (UnauthorizedAccessException e)
            {
                t.Except(e);
                throw new PorticaException("Events initialization: UnauthorizedAccessException");
            }
            catch (ArgumentNullException e)
            {
                t.Except(e);
                throw new PorticaException("Events initialization: ArgumentNullException");
            }
            catch (ArgumentException e)
            {
                t.Except(e);
                throw new PorticaException("Events initialization: ArgumentException");
            }



            //updated here since TW_PARAMTERS are not changed while a session is running.
            if (_twParams == null)
            {
                // Built by the first instance only and shared by later ones. Positions matter:
                // InitializeThinwire overwrites index 13 (frames per second) and index 14
                // (persistent cache threshold) directly.
                _twParams = new TW_PARAMETER[]                  //Set TW_PARAMETER array to default
                {
                    new TW_PARAMETER(THIN16_MINCOUNT128B, 512),
                    new TW_PARAMETER(THIN16_MINCOUNT512B, 256),
                    new TW_PARAMETER(THIN16_MAXCOUNT128B, 1024),
                    new TW_PARAMETER(THIN16_MAXCOUNT512B, 3072),
                    new TW_PARAMETER(THIN16_PERCENTCACHESUBSET, 40),
                    new TW_PARAMETER(THIN16_PERCENTMAXBITMAPSIZE, 50),
                    new TW_PARAMETER(THIN16_MINTINYCACHESIZE, 8192),
                    new TW_PARAMETER(THIN16_FOXPROSLOWDIALOGPAINTINGFIX, 0),
                    new TW_PARAMETER(THIN16_MSOFFICE97ASSISTANTFIX, 0),
                    new TW_PARAMETER(THIN16_ICATHINWIREFLAGS, 99),
                    new TW_PARAMETER(THIN16_MAXLVBMEM, 8192000),
                    new TW_PARAMETER(THIN16_MAXLARGELVBMEM_SIZE, 0),
                    new TW_PARAMETER(THIN16_MAXLARGELVBMEM_NUM, 0),
                    new TW_PARAMETER(THIN16_MAX_FRAMES_PER_SECOND, 24),
                    new TW_PARAMETER(THIN16_PERSTCACHE_BANDWIDTH_THRESHOLD_INBITSPS, DEFAULT_THIN16_PERSTCACHE_BANDWIDTH_THRESHOLD_INBITSPS)
                };
            }

            // Created last; Main, SetDisconnectEventForUser and SetPendingShutdown all lock on it.
            _eventsLock = new object();

            t.Exit();
        }

        #endregion

        #region Properties
        public PICADDAPI_CONFIG ClientConfig { get { return _clientConfig; } }

        /// <summary>
        /// Empty until RetrieveClientModuleData receives data from the stack.
        /// </summary>
        public byte[] ClientModuleData { get { return _clientModuleData; } }

        public WANSCALER_QUERY_OPTIMIZED_OUTBUF WanScalerConfig { get { return _sessionWanScalerConfig; } }

        /// <summary>
        ///     Checks whether the session is initialized either as a non-acr started or acr accepted.
        /// </summary>
        public bool SessionInitialized { get { return _initState == SetupState.FullyInitialized; } }

        /// <summary>
        ///     Checks whether session is created after an reconnect to an active session.
        /// </summary>
        public bool AcrConnection { get { return _initState == SetupState.ActiveAcr; } }

        /// <summary>
        ///     Gets the reason why the ica was broken.
        /// </summary>
        public BROKENCLASS BrokenReason { get { return _brokenReason; } }

        /// <summary>
        ///     Get Setssion Id
        /// </summary>
        public uint ID { get { return _SessionID; } }

        /// <summary>
        ///     Get Client IP Address
        /// </summary>
        public IPAddress RemoteIPAddr { get { return _RemoteIPAddr; } }

        /// <summary>
        ///     Get StackWrapper attached to this session.
        /// </summary>
        public IcaClientStack Stack { get { return _stack; } }

        /// <summary>
        ///     Checks whether the session is launchd by the remote user ( or next logond user for the either local or remote session ) so that we cna notify the broker.
        /// </summary>
        internal bool IsPublishedApp
        {
            get { return _isPublishedApp; }
            private set { _isPublishedApp = value; }
        }

        public string TransactionId
        {
            get
            {
                // Null-conditional, so the log lines that use it still work after SafeDisposeObj
                // has released the connection.
                return _connection?.TransactionId;
            }
        }
        #endregion

        #region Public Methods
        /// <Note>
        ///     This method is intended to be used as we create ica session object when the window station becomes active. 
        ///     Ica session object created when there is no active user session on console should set this flag false by default as SetSessionFullyInitialized
        ///     will be triggered once the broker app (from user mappings) is launched and picked up by the ica service.
        ///     Non broker application sessions when there is no previous remote logon also should set this flag during creation as SetSessionFullyInitialised will
        ///     not be triggered anymore if it is created already.
        /// </Note>
        public void SetSessionFullyInitialized()
        {
            // Sets FullyInitialized from any state. An unexpected prior state (Constructed, or
            // already FullyInitialized) is only logged, not rejected. Afterwards AcrConnection
            // reads false.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            if (_initState != SetupState.ActiveAcr && _initState != SetupState.ActiveNormal)
            {
                t.Log(FunctionTraceLevel.Normal, "Setup state of {0} was not expected.", _initState);
            }

            _initState = SetupState.FullyInitialized;

            t.Exit();
        }

        /// <summary>
        ///     Opens the command channel, accepts the connection and configures the session for remote display.
        /// </summary>
        /// <param name="display">display manager to switch to remote</param>
        /// <param name="sessionId">session id of the session</param>
        /// <param name="connectionAlreadyAccepted">true if the connection was accepted previously (ACR)</param>
        /// <returns>successful operation flag</returns>
        public bool Initialize(DisplayManager display, int sessionId, bool connectionAlreadyAccepted)
        {
            // Each step runs only while outcome is still true, so the first failure skips every
            // later step except the state update and the fallback to the local display at the end.
            // The monitor thread is started before the stack completes the accept.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool outcome = false;

            t.AOLogSupport(FunctionTraceLevel.Lowest, "ICA CONNECTION - Session Checkpoint: open command channel. TransactionId: {0}", TransactionId);
            // Registers the display manager first so that OnCommand can route redraw and display
            // packets. It is cleared again if initialization fails.
            Singleton<SessionManager>.Instance.SetDisplayManager(display);
            // Opening the command channel is the first gate: if it fails, no thread is started and
            // nothing else runs.
            outcome = _vcCommand.Open(_connection);
            if (!outcome)
            {
                t.AOLogSupport(FunctionTraceLevel.Normal, "ICA CONNECTION - Session Checkpoint: failed to open command channel. TransactionId: {0}", TransactionId);
            }

            if (outcome)
            {
                t.AOLogSupport(FunctionTraceLevel.Lowest, "ICA CONNECTION - Session Checkpoint: create monitor thread. TransactionId: {0}", TransactionId);
                _sessionThread = new Thread(Main);
                _sessionThread.Start();
            }

            // For an ACR reconnection the stack has already accepted the connection, so only the
            // stress event is raised and ConnectionAcceptComplete is not called again.
            if (outcome && !connectionAlreadyAccepted)
            {
                t.AOLogSupport(FunctionTraceLevel.Lowest, "ICA CONNECTION - Session Checkpoint: connection accept complete. TransactionId: {0}", TransactionId);
                outcome = _stack.ConnectionAcceptComplete();
                if (!outcome)
                {
                    t.AOLogSupport(FunctionTraceLevel.Normal, "ICA CONNECTION - Session Checkpoint: failed to accept connection. TransactionId: {0}", TransactionId);
                }
                else
                {
                    CDE.IcaStressEvent.IcaConnectionAcceptComplete((uint)sessionId);
                }
            }
            else if (outcome && connectionAlreadyAccepted)
            {
                t.AOLogSupport(FunctionTraceLevel.Lowest, "ICA CONNECTION - Session Checkpoint: connection already accepted previously => ACR reconnection. TransactionId: {0}", TransactionId);
                CDE.IcaStressEvent.IcaConnectionAcceptComplete((uint)sessionId);
            }

            if (outcome)
            {
                t.AOLogSupport(FunctionTraceLevel.Lowest, "ICA CONNECTION - Session Checkpoint: set stack sessionId. TransactionId: {0}", TransactionId);
                // The ID is stored before SetSessionID, which sends it to the stack and also names
                // the session-reliability events after it.
                _SessionID = (uint)sessionId;
                outcome = SetSessionID();
                if (!outcome)
                {
                    t.AOLogSupport(FunctionTraceLevel.Normal, "ICA CONNECTION - Session Checkpoint: failed to set stack sessionId. TransactionId: {0}", TransactionId);
                }
            }

            if (outcome)
            {
                t.AOLogSupport(FunctionTraceLevel.Lowest, "ICA CONNECTION - Session Checkpoint: initialize Thinwire. TransactionId: {0}", TransactionId);
                outcome = InitializeThinwire();
                if (!outcome)
                {
                    t.AOLogSupport(FunctionTraceLevel.Normal, "ICA CONNECTION - Session Checkpoint: failed to initialize Thinwire. TransactionId: {0}", TransactionId);
                }
            }

            // acrConnection comes from the stack's ACR cookie and is separate from
            // connectionAlreadyAccepted. It is passed to the broker through InitClientData, and
            // for a fresh accept it decides between ActiveAcr and ActiveNormal.
            bool acrConnection = false;
            if (outcome)
            {
                t.Log(FunctionTraceLevel.Lowest, "Session Checkpoint: checking if connection is ACR");
                ACRCOOKIE cookie;
                // Without a cookie, or with one the ACR manager rejects, the connection is treated
                // as new.
                if (Acr.GetCookie(_stack, out cookie))
                {
                    acrConnection = Singleton<StackManager>.Instance.Acr.CheckIfValidConnection(ref cookie);
                }
                t.Log(FunctionTraceLevel.Lowest, "ACR connection - {0}", acrConnection);
            }

            if (outcome)
            {
                t.AOLogSupport(FunctionTraceLevel.Lowest, "ICA CONNECTION - Session Checkpoint: initialize client data. TransactionId: {0}", TransactionId);
                // Captured before InitClientData replaces _clientConfig, so that a reconnect from
                // a client with a different keyboard type or subtype can be detected.
                uint previousKeyboardType = _clientConfig.KeyboardType;
                uint previousKeyboardSubType = _clientConfig.KeyboardSubType;
                outcome = InitClientData(in acrConnection);
                t.Log(FunctionTraceLevel.Lowest, "CorrelationID {0}", _clientConfig.CorrelationId);
                FilterEvidence.Process(ClientConfig);
                t.Log(FunctionTraceLevel.Lowest, "Keyboard Type: {0} Previous: {1}, Subtype: {2}, Previous: {3}", previousKeyboardType, _clientConfig.KeyboardType, previousKeyboardSubType, _clientConfig.KeyboardSubType);

                if (!outcome)
                {
                    t.AOLogSupport(FunctionTraceLevel.Normal, "ICA CONNECTION - Session Checkpoint: failed to initialize client data. TransactionId: {0}", TransactionId);
                }
                else if (previousKeyboardType != _clientConfig.KeyboardType || previousKeyboardSubType != _clientConfig.KeyboardSubType)
                {
                    // Sends the new type to the keyboard channel through a channel opened only for
                    // this call. Failing to open the channel is logged but does not fail
                    // initialization.
                    ICA_KEYBOARD_TYPEINFO keyboardInfo = new ICA_KEYBOARD_TYPEINFO();
                    keyboardInfo.keyboardType = _clientConfig.KeyboardType;
                    keyboardInfo.keyboardSubType = _clientConfig.KeyboardSubType;
                    keyboardInfo.keyboardFunctionKey = _clientConfig.KeyboardFunctionKey;
                    t.Log(FunctionTraceLevel.Lowest, "Keyboard Type has changed. Need to notify the keyboard channel of ICA_KEYBOARD_TYPEINFO: with kbdType: {0} SubType: {1}", keyboardInfo.keyboardType, keyboardInfo.keyboardSubType);

                    using (VirtualChannel vcKeyboard = new VirtualChannel(CHANNELCLASS.KEYBOARD, null, CommandBufferSize))
                    {
                        if (vcKeyboard.Open(_connection))
                        {
                            using (var keyboardBuf = UnmanagedBuffer.AllocCopy(keyboardInfo, MethodBase.GetCurrentMethod()))
                            {
                                t.Log(FunctionTraceLevel.Lowest, "Sending ICA_KEYBOARD_TYPEINFO with kbdType :{0} SubType:{1}", keyboardInfo.keyboardType, keyboardInfo.keyboardSubType);
                                vcKeyboard.DeviceIoControl(Ioctl.IOCTL.ICA_KEYBOARD_TYPEINFO, keyboardBuf, null);
                            }
                        }
                        else
                        {
                            t.AOLogSupport(FunctionTraceLevel.Normal, "ICA CONNECTION - Session Checkpoint: failed to open keyboard channel. TransactionId: {0}", TransactionId);
                        }
                    }
                }
            }

            if (outcome)
            {
                t.AOLogSupport(FunctionTraceLevel.Lowest, "ICA CONNECTION - Session Checkpoint: checking Thinwire version to use. TransactionId: {0}", TransactionId);
                // Only clients that ask for Thinwire 2 are supported; any other request fails
                // initialization and writes an event log entry.
                if (!_clientConfig.WantThinwire2)
                {
                    t.AOLogSupport(FunctionTraceLevel.Normal, "ICA CONNECTION - Session Checkpoint: failed because client requested unsupported Thinwire version. TransactionId: {0}", TransactionId);
                    EventLog.ObrotroProvider.EventWriteErrorUnsupportedThinwireVersion("");
                    outcome = false;
                }
            }

            if (outcome)
            {
                t.AOLogSupport(FunctionTraceLevel.Lowest, "ICA CONNECTION - Session Checkpoint: checking for connection to self. TransactionId: {0}", TransactionId);
                // Refuses a client that is this machine connecting to itself; IsClientSameAsServer
                // holds the rules.
                if (IsClientSameAsServer())
                {
                    t.AOLogSupport(FunctionTraceLevel.Normal, "ICA CONNECTION - Session Checkpoint: failed because client address is same as server address. TransactionId: {0}", TransactionId);
                    outcome = false;
                }
            }

            if (outcome)
            {
                t.AOLogSupport(FunctionTraceLevel.Lowest, "ICA CONNECTION - Session Checkpoint: setting keep alive timer. TransactionId: {0}", TransactionId);
                // SetKeepAliveTimer returns true even when its IOCTL fails, so this gate only
                // stops on an exception.
                outcome = SetKeepAliveTimer();
            }

            if (outcome)
            {
                t.AOLogSupport(FunctionTraceLevel.Lowest, "ICA CONNECTION - Session Checkpoint: update HotCache configuration. TransactionId: {0}", TransactionId);
                UpdateHotCache();
            }

            if (outcome)
            {
                t.AOLogSupport(FunctionTraceLevel.Lowest, "ICA CONNECTION - Session Checkpoint: retrieve Client Module Data (best effort). TransactionId: {0}", TransactionId);
                // Best effort: it returns nothing and cannot change outcome.
                RetrieveClientModuleData();
            }

            if (outcome)
            {
                t.AOLogSupport(FunctionTraceLevel.Lowest, "ICA CONNECTION - Session Checkpoint: switching screens. TransactionId: {0}", TransactionId);
                // Set before SetThinwire, so SafeDisposeObj disables graphics even when the
                // display switch fails part way.
                _enabledGraphics = true;
                outcome = SetThinwire(display);
            }

            // For a fresh accept the state changes only on success. An already-accepted (ACR)
            // connection is marked ActiveAcr whether or not the steps above succeeded.
            if (!connectionAlreadyAccepted)
            {
                if (outcome)
                {
                    if (acrConnection)
                    {
                        _initState = SetupState.ActiveAcr;
                    }
                    else
                    {
                        _initState = SetupState.ActiveNormal;
                    }
                }
            }
            else
            {
                t.Log(FunctionTraceLevel.Low, "Connection was already accepted => ACR connection");
                _initState = SetupState.ActiveAcr;
            }

            if (outcome)
            {
                // Best effort. A missing value leaves recording disabled, and any read error,
                // including a value that is not an int, forces it off without failing
                // initialization.
                t.AOLogSupport(FunctionTraceLevel.Lowest, "ICA CONNECTION - Session Checkpoint: checking if Session Recording has been installed and enabled. TransactionId: {0}", TransactionId);
                try
                {
                    object smAudAllowed = RegistryUtilities.GetRegValue("SOFTWARE\\Obrotro\\SmartAuditor", "SmAudAllowed");
                    if (smAudAllowed != null)
                    {
                        _enabledCtxSr = (int)smAudAllowed > 0;
                    }
                }
                catch (Exception e)
                {
                    t.Except(e);
                    _enabledCtxSr = false;
                }
                t.AOLogSupport(FunctionTraceLevel.Lowest, "ICA CONNECTION - Session Recording is {0}enabled. TransactionId: {1}", _enabledCtxSr ? "" : "not ", TransactionId);
            }

            // On any failure, switches the display back to local and clears the display manager
            // registered at the start.
            if (!outcome)
            {
                display.SwitchDisplayToLocal();
                Singleton<SessionManager>.Instance.SetDisplayManager(null);
            }

            t.Exit("Return: {0}", outcome);
            return outcome;
        }

        /// <summary>
        /// Sets the session id
        /// </summary>
        /// <returns></returns>
        public bool SetSessionID()
        {
            // Recreates the session-reliability events first (a failure there is only logged),
            // then sends ICA_SET_SESSION_LOGONID with the current _SessionID. Returns false when
            // there is no stack or the IOCTL fails. Initialize calls it, and NotifyNewSession
            // calls it again when the session ID changes.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            t.Log("SessionID = {0}", _SessionID);
            bool bRet = false;

            // Create communication events for session reliability
            if (!CreateSessionReliabilityEvents())
                t.Log("Failed to create events for session reliability");

            if (_stack != null)
            {
                var logonid = new ICA_SESSIONID_DATA();
                logonid.Reserved = 0;
                logonid.SessionId = _SessionID;
                using (var logonidBuf = UnmanagedBuffer.AllocCopy(logonid, MethodBase.GetCurrentMethod()))
                {
                    bRet = _stack.DeviceIoControl(Ioctl.IOCTL.ICA_SET_SESSION_LOGONID, logonidBuf, null);
                }
                t.Log("SetSessionID setting session ID to {0}", _SessionID);
            }
            t.Exit();
            return bRet;
        }

        /// <summary>
        /// Sets the Session ID for Startup Callback.
        /// </summary>
        public bool SetCtxSrSessionID()
        {
            // Returns false without calling the stack when recording support is off or the stack
            // is gone; otherwise returns the IOCTL result.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool result = false;

            if ((_stack != null) && _enabledCtxSr)
            {
                t.Log("SetCtxSrSessionID setting session ID to {0}", _SessionID);
                result = (_stack.DeviceIoControl(Ioctl.IOCTL.ICA_CTXSR_SETSID, null, null));
            }
            t.Exit();
            return result;
        }

        /// <summary>
        /// Start recording session.
        /// </summary>
        public bool StartCtxSrSessionRecording(bool NotifyUser)
        {
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool result = false;

            if ((_stack != null) && _enabledCtxSr)
            {
                t.Log("StartSessionRecording starts recording on session {0}", _SessionID);

                // NotifyUser is marshaled as the IOCTL's input payload.
                using (var buf = UnmanagedBuffer.AllocCopy(NotifyUser, MethodBase.GetCurrentMethod()))
                {
                    result = (_stack.DeviceIoControl(Ioctl.IOCTL.ICA_CTXSR_ENABLE, buf, null));
                }
            }
            t.Exit();
            return result;
        }

        /// <summary>
        /// Stop recording session.
        /// </summary>
        public bool StopCtxSrSessionRecording()
        {
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool result = false;

            if ((_stack != null) && _enabledCtxSr)
            {
                t.Log("StopSessionRecording stops recording on session {0}", _SessionID);
                result = (_stack.DeviceIoControl(Ioctl.IOCTL.ICA_CTXSR_DISABLE, null, null));
            }
            t.Exit();
            return result;
        }

        /// <summary>
        /// Get Session Recording Status.
        /// </summary>
        public bool GetCtxSrSessionRecordingStatus(out bool IsRecording)
        {
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool result = false;
            IsRecording = false;

            // Two-byte output buffer, of which only the first byte is read; any non-zero byte
            // means recording. IsRecording stays false when recording support is off or the IOCTL
            // fails.
            using (var buf = new UnmanagedBuffer(2, MethodBase.GetCurrentMethod()))
            {
                if ((_stack != null) && _enabledCtxSr)
                {
                    t.Log("GetCtxSrSessionRecordingStatus starts getting recording status for session {0}", _SessionID);

                    result = (_stack.DeviceIoControl(Ioctl.IOCTL.ICA_CTXSR_GET_STATUS, null, buf));
                    if (result)
                    {
                        IsRecording = Convert.ToBoolean(buf.ToByteArray()[0]);
                        t.Log("GetCtxSrSessionRecordingStatus gets recording status {0} for session {1}", IsRecording, _SessionID);
                    }
                }
            }
            t.Exit();

            return result;
        }

        #endregion
        private bool CreateSessionReliabilityEvents()
        {
            // Names both events after the session ID padded to ten digits, e.g. session 5 gives
            // Global\Ctx_Session0000000005_Suspend and the matching _Resume. Old handles are
            // closed first, so calling again after the ID changes moves both events to the new
            // names. Returns false if anything throws.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool outcome = false;

            try
            {
                //close the old event if any
                if (_connectionSuspend != null)
                    _connectionSuspend.Close();
                if (_connectionResume != null)
                    _connectionResume.Close();

                string sEventName = string.Format("Global\\Ctx_Session{0:0000000000}_Suspend", _SessionID);
                bool fCreated;

                EventWaitHandleSecurity eventSecurity = new EventWaitHandleSecurity();
                // Everyone may only wait on the events (Synchronize), while the current process
                // user gets full control to set and reset them.
                EventWaitHandleAccessRule eventAccess = new EventWaitHandleAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    EventWaitHandleRights.Synchronize,
                    AccessControlType.Allow);
                EventWaitHandleAccessRule allAccess = new EventWaitHandleAccessRule(
                    WindowsIdentity.GetCurrent().User,
                    EventWaitHandleRights.FullControl,
                    AccessControlType.Allow);
                eventSecurity.AddAccessRule(eventAccess);
                eventSecurity.AddAccessRule(allAccess);

                // If an event with this name already exists, it is opened rather than created, and
                // fCreated reports which happened.
                _connectionSuspend = new EventWaitHandle(false, EventResetMode.ManualReset, sEventName, out fCreated, eventSecurity);

                sEventName = string.Format("Global\\Ctx_Session{0:0000000000}_Resume", _SessionID);

                _connectionResume = new EventWaitHandle(false, EventResetMode.ManualReset, sEventName, out fCreated, eventSecurity);

                outcome = true;
            }
            catch (Exception e)
            {
                t.Debug(FunctionTraceLevel.Normal, "Failed to create session reliability events");
                t.Except(e);
            }
            t.Exit();
            return outcome;
        }
        /// <summary>
        /// VC notified that a new session has started. For each session 'i', finds the vcd and calls the corresponding function
        /// </summary>
        /// <param name="SessionId">New SessionId</param>
        /// <returns></returns>
        private bool VcBind(uint SessionId)
        {
            // Returns true as soon as the work is queued, so NotifyNewSession marks the session
            // bound before configuration and binding have actually run on the thread pool.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            /* Many configure calls can take 18 seconds. Do not block this entry point on them querying the registry. This is causing delay*/
            ThreadPool.QueueUserWorkItem(AsyncBindVCD, SessionId);

            t.Exit();
            return true;
        }

        /// <summary>
        /// VC notified that a new session has started. For each session 'i', finds the vcd and calls the corresponding function
        /// </summary>
        /// <param name="state">New SessionId</param>
        /// <returns></returns>
        private void AsyncBindVCD(object state)
        {
            // Configures the drivers before binding them, and signals _cdmWaitBind whether or not
            // the bind succeeded. It then unbinds the CDM channel if drive redirection is
            // disallowed for this session.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            uint SessionId = (uint)state;


            t.AOLogSupport(FunctionTraceLevel.Lowest, "ICA CONNECTION - Session Checkpoint: Configuring virtual channel drivers. TransactionId: {0}", TransactionId);
            Singleton<VCDManager>.Instance.Configure();

            t.AOLogSupport(FunctionTraceLevel.Lowest, "ICA CONNECTION - Session Checkpoint: binding virtual channel drivers. TransactionId: {0}", TransactionId);
            if (!Singleton<VCDManager>.Instance.Bind(SessionId))
            {
                t.AOLogSupport(FunctionTraceLevel.Normal, "ICA CONNECTION - Session Checkpoint: failed to bind virtual channel drivers. TransactionId: {0}", TransactionId);
            }

            //Initialization of virtual channels are complete.
            try
            {
                // The null check and try/catch cover the handle being replaced by
                // SetDisconnectEventForUser or closed by disposal on another thread.
                if (_cdmWaitBind != null)
                    _cdmWaitBind.Set();
            }
            catch (Exception e)
            {
                t.Except(e);
            }

            var vcaccessors = new VirtualChannelAccessors((int)SessionId);

            bool IsCdmDisabled = !vcaccessors.AllowDriveRedir;

            // CDM is disabled, disable virtual channel CTXCDM
            if (IsCdmDisabled)
            {
                DisableCdmVirtualChannel();
            }

            t.Exit();
        }

        /// <summary>
        ///     Save configured hotcache parameters
        /// </summary>
        public void UpdateHotCache()
        {
            // Refreshes cached audio, desktop-appearance and multimedia policy values in HotCache.
            // Initialize calls it after keep-alive setup and before the display switch.
            Singleton<HotCache>.Instance.UpdateClientAudioQuality();
            Singleton<HotCache>.Instance.UpdateClientAudioQualityPolicy();
            Singleton<HotCache>.Instance.UpdatePolicyDisableClientAudioMapping();
            Singleton<HotCache>.Instance.UpdatePolicyTurnOnClientAudioMicrophone();
            Singleton<HotCache>.Instance.UpdatePolicyTurnOffWallpaper();
            Singleton<HotCache>.Instance.UpdatePolicyTurnOffMenuWindowAnimation();
            Singleton<HotCache>.Instance.UpdatePolicyDoNotShowWindowContentsWhileDragging();

            //Bitmap redirection
            Singleton<HotCache>.Instance.UpdateSpeedScreenMultimediaEnabled();
            Singleton<HotCache>.Instance.UpdateSpeedScreenMultimediaShadowDisable();
            Singleton<HotCache>.Instance.UpdateSpeedScreenMultimediaUseDefaultBufferSize();
            Singleton<HotCache>.Instance.UpdateSpeedScreenMultimediaUserBufferSize();
        }

        /// <summary>
        ///     Query CDM policies from VW and refresh in hotcache
        /// </summary>
        public bool RefreshCdmPolicies(uint SessionID)
        {
            // Delegates to IcaCdmPolicy with this session's stack and returns its result.
            return IcaCdmPolicy.PushCdmPoliciesToWd(_stack, SessionID);
        }

        /// <summary>
        /// Send IOCTL to stack, which will send IOCTL to winstation driver to get last user input time
        /// </summary>
        /// <param name="timeSinceLastInput">time since last user inpu in milliseconds</param>
        /// <returns></returns>
        internal bool GetElapsedInputTimeInMilliSeconds(out ulong timeSinceLastInput)
        {
            // The same empty struct is copied into both the input and the output buffer. On
            // success the output is read back; otherwise timeSinceLastInput is 0 and false is
            // returned, which TimerHandler treats as a retry on the next tick.
            ICA_TIME_SINCE_LAST_INPUT timeSinceLastInputStruct = new ICA_TIME_SINCE_LAST_INPUT();
            timeSinceLastInput = 0;

            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool outcome = false;

            using (UnmanagedBuffer inputBuffer = UnmanagedBuffer.AllocCopy(timeSinceLastInputStruct, MethodBase.GetCurrentMethod()))
            using (UnmanagedBuffer outputBuffer = UnmanagedBuffer.AllocCopy(timeSinceLastInputStruct, MethodBase.GetCurrentMethod()))
            {
                // we have one proper stack object
                if (_stack != null)
                    outcome = _stack.DeviceIoControl(Ioctl.IOCTL.ICA_STACK_QUERY_TIME_SINCE_LAST_INPUT, inputBuffer, outputBuffer);

                if (outcome)
                {
                    outputBuffer.ToStructure(0, ref timeSinceLastInputStruct);
                    timeSinceLastInput = timeSinceLastInputStruct.timeSinceLastInput;
                    outcome = true;
                }
                else
                {
                    t.Log(FunctionTraceLevel.Normal, Resources.Timers_QueryTimeSinceLastInputError);
                    timeSinceLastInput = 0;
                    outcome = false;
                }
            }

            return outcome;
        }

        private void Shutdown()
        {
            // Runs its body once, guarded by _shutdown. It signals the Shutdown event so Main's
            // wait returns, joins the thread for _ShutdownTimeout ms and aborts it if it is still
            // running. When called on the session thread itself the join is skipped, since a
            // thread cannot wait for itself. Finally it waits for any AAD nonce worker.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            if (!_shutdown)
            {
                _shutdown = true;

                _events[(int)EventType.Shutdown].Set();

                if (_sessionThread != null)
                {
                    if (_sessionThread != Thread.CurrentThread && _sessionThread.IsAlive)
                    {
                        if (false == _sessionThread.Join((int)_ShutdownTimeout))
                        {
                            t.Log(FunctionTraceLevel.Normal, "Session shutdown timed out - Aborting thread");
                            _sessionThread.Abort();
                        }

                        _sessionThread = null;
                    }
                }
                StopAADNonceRequestWorker();
            }

            t.Exit();
        }

        private void TimerHandler(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Runs on a timer thread about every 60 seconds. The connection check uses wall-clock
            // time since _sessionStartTime, while the idle check uses the stack's time since last
            // input. On expiry it stops the timer and signals the matching event, and Main then
            // disconnects the remote console user.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            if (_sessionTimerActive)
            {
                // Check to see if the timer has expired
                t.Log("IsConnetionTimerEnabled = {0}", _connectionTimerEnabled);
                if (_connectionTimerEnabled)
                {
                    WinBaseFsm fsm = Singleton<SessionManager>.Instance.RetrieveWinFsm((int)_SessionID);
                    TimeSpan elapsedTime = DateTime.UtcNow - _sessionStartTime;
                    t.Log("elapsedTime = {0}", elapsedTime.TotalMilliseconds);
                    t.Log("ConnectionTimeoutValue = {0}", _connectionTimeOut);
                    t.Log("MinimumConnectionTimerWarningMessage = {0}", MinimumConnectionTimerWarningMessage);

                    // If the policy value is configured to lesser than 3 minutes (180,000ms) -> the connection timer warning message won't be displayed (default connection timer setting is 0) 
                    if (elapsedTime.TotalMilliseconds > _connectionTimeOut)
                    {
                        // Expiry: the active flag is cleared and the timer stopped before the
                        // event is signalled, so this branch does not restart the timer.
                        _sessionTimerActive = false;
                        _sessionTimer.Stop();
                        _events[(int)EventType.ConnectionTimeOut].Set();
                        t.Log("Connection timer expired");

                        EventLog.ObrotroProvider.EventWriteErrorCnxnTimerExpired("");
                    }
                    else if (_connectionTimeOut > MinimumConnectionTimerWarningMessage)
                    {
                        // Example: a 10-minute policy gives 600000 ms. The tick where elapsed time
                        // falls in [450000, 510000) shows the warning, and the first tick after
                        // 600000 ms expires the session. A 60-second window with 60-second ticks
                        // usually catches exactly one tick.
                        if ((((_connectionTimeOut - ConnectionTimerWarningUpperLimit) <= elapsedTime.TotalMilliseconds) && ((_connectionTimeOut - ConnectionTimerWarningLowerLimit) > elapsedTime.TotalMilliseconds)))
                        {
                            t.Log("Connection timer warning");
                            EventLog.ObrotroProvider.EventWriteErrorConnectionTimerWarning("");
                            // The dialog is modal and the call returns only after the user
                            // dismisses it. The one-shot timer has not been restarted yet, so no
                            // tick runs meanwhile.
                            fsm.InvokeDisplayConnectionTimerWarningMessageModalDialogToUser((ulong)elapsedTime.TotalMilliseconds, _connectionTimeOut);
                            t.Log("Conection timer warning displayed and dismissed");
                            _ConnectionTimerWarningTriggered = true;
                        }
                    }
                    else
                    {
                        t.Log("Conection timer warning message not displayed as timeout is configured to less than MinimumConnectionTimerWarningMessage");
                    }
                }

                // Check to see if the idle timer has expired
                t.Log("IsIdleTimerEnabled = {0}", _idleTimerEnabled);
                if (_idleTimerEnabled)
                {
                    ulong timeSinceLastInput = 0;
                    WinBaseFsm fsm = Singleton<SessionManager>.Instance.RetrieveWinFsm((int)_SessionID);

                    if (GetElapsedInputTimeInMilliSeconds(out timeSinceLastInput) == true)
                    {
                        t.Log("timeSinceLastInput = {0}", timeSinceLastInput);
                        t.Log("IdleTimeoutValue = {0}", _idleTimeOut);
                        t.Log("MinimumIdleTimerWarningMessage = {0}", MinimumIdleTimerWarningMessage);

                        // If the policy value is configured to lesser than 3 minutes (180,000ms) -> the idle timer warning message won't be displayed (default idle timer setting 0) 
                        if (timeSinceLastInput > _idleTimeOut)
                        {
                            // Idle expiry returns at once and leaves the timer stopped.
                            _sessionTimerActive = false;
                            _sessionTimer.Stop();
                            _events[(int)EventType.IdleTimeOut].Set();
                            t.Log("Idle timer expired");

                            EventLog.ObrotroProvider.EventWriteErrorIdleTimerExpired("");
                            return;
                        }
                        else if (_idleTimeOut > MinimumIdleTimerWarningMessage)
                        {
                            //When the time since the last timer user input event is subsequent to the Connection Timer trigger pass through the Idle timer logic
                            if (_ConnectionTimerWarningTriggered)
                            {
                                // Once a connection warning has been shown, recent input no longer
                                // resets the idle warning flag.
                                t.Log("Skipping through idle timer logic since connection timer flag has been set to = {0}", _ConnectionTimerWarningTriggered);
                            }
                            //When the time since the last timer user input event is subsequent to the seconds short of the minute mark, we can reset the _IdleTimerWarningTriggered flag.
                            else if (timeSinceLastInput < SessionTimerIntervalOverlap)
                            {
                                _IdleTimerWarningTriggered = false;
                                t.Log("_IdleTimerWarningTriggered flag is reset to {0}", _IdleTimerWarningTriggered);
                                t.Log("timeSinceLastInput for subsequent iteration = {0}", timeSinceLastInput);
                            }
                            // Example: a 10-minute idle policy (600000 ms) warns once input has
                            // been absent for at least 450000 ms and less than 510000 ms, and then
                            // not again until input newer than 80 seconds resets the flag. The
                            // limits used here are the connection constants, which equal the idle
                            // ones.
                            if (((_idleTimeOut - ConnectionTimerWarningUpperLimit) <= timeSinceLastInput) &&
                                (timeSinceLastInput < (_idleTimeOut - ConnectionTimerWarningLowerLimit)) &&
                                (!_IdleTimerWarningTriggered))
                            {
                                t.Log("Idle timer warning");
                                EventLog.ObrotroProvider.EventWriteErrorIdleTimerWarning("");
                                fsm.InvokeDisplayIdleTimerWarningMessageModalDialogToUser(timeSinceLastInput, _idleTimeOut);
                                t.Log("Idle timer warning displayed and dismissed");
                                _IdleTimerWarningTriggered = true;
                            }
                            // Restarts the one-shot timer for the next tick; timeouts of 3 minutes
                            // or less take the branch below, which also clears the warning flag.
                            _sessionTimerActive = true;
                            _sessionTimer.Start();
                        }
                        else
                        {
                            _IdleTimerWarningTriggered = false;
                            _sessionTimerActive = true;
                            _sessionTimer.Start();
                        }
                    }
                    else
                    {
                        // A failed input-time query changes nothing and retries on the next tick.
                        t.Log(Resources.Timers_QueryTimeSinceLastInputFailed);
                        _sessionTimerActive = true;
                        _sessionTimer.Start();
                    }
                }
                else if (_sessionTimerActive)
                {
                    // Connection-only case: the idle branch, which normally restarts the timer, is
                    // skipped, so the restart happens here while the timer is still active.
                    _sessionTimer.Start();
                }
            }
        }

        /// <summary>
        /// Regular interval timer for session timer events. Currently expects an windowstation fsm event
        ///  and sends idle timer message directly
        /// </summary>
        internal bool InitializeConnectionTimers(int sessionID)
        {
            // Reads the session's connection and idle timer policy and clamps each interval to
            // between 1 minute and MaximumTimerInterval before converting it to milliseconds; e.g.
            // 0 becomes 60000 and 30 becomes 1800000. A read error leaves an interval at 0, which
            // the clamp turns into one minute. A timer is created only when at least one check is
            // enabled, and the method returns true.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool ret = true;
            _connectionTimerEnabled = false;
            t.Log("Retrieving timer values.  Session ID={0}", sessionID);

            IcaMiscellaneaAccessors miscellaneousAccessors = new IcaMiscellaneaAccessors(sessionID);
            _connectionTimerEnabled = miscellaneousAccessors.EnableSessionConnectionTimer;
            t.Log("Enable Session Connection Timer={0}", _connectionTimerEnabled);
            if (_connectionTimerEnabled)
            {
                uint tempConnectionTimeOut = 0;
                try
                {
                    tempConnectionTimeOut = (uint)miscellaneousAccessors.SessionConnectionTimerInterval;
                    t.Log("Session Connection Timer Interval= {0} minutes.", tempConnectionTimeOut);
                }
                catch (UnauthorizedAccessException ex)
                {
                    t.Except(ex);
                }
                catch (InvalidOperationException ex)
                {
                    t.Except(ex);
                }
                // The policy's uint is widened to ulong, so multiplying by 60000 after the clamp
                // cannot overflow.
                _connectionTimeOut = tempConnectionTimeOut;
                if (_connectionTimeOut < MinimumTimerInterval)
                {
                    t.Log(FunctionTraceLevel.Normal, Resources.Timers_ConnectionTimeOutTooSmall);
                    _connectionTimeOut = MinimumTimerInterval;
                }
                if (_connectionTimeOut > MaximumTimerInterval)
                {
                    t.Log(FunctionTraceLevel.Normal, Resources.Timers_ConnectionTimeOutTooBig);
                    _connectionTimeOut = MaximumTimerInterval;
                }
                _connectionTimeOut *= 60 * 1000;
                // The connection timeout counts from this moment, not from the start of the
                // connection.
                _sessionStartTime = DateTime.UtcNow;
            }
            else
            {
                t.Log(FunctionTraceLevel.Normal, Resources.Timers_ConnectionTimerDisabled);
            }

            _idleTimerEnabled = false;
            try
            {
                _idleTimerEnabled = miscellaneousAccessors.EnableSessionIdleTimer;
                t.Log("Enable Session Idle Timer={0}", _idleTimerEnabled);
            }
            catch (UnauthorizedAccessException ex)
            {
                t.Except(ex);
            }
            catch (InvalidOperationException ex)
            {
                t.Except(ex);
            }
            if (_idleTimerEnabled)
            {
                uint tempIdleTimeOut = 0;
                try
                {
                    tempIdleTimeOut = (uint)miscellaneousAccessors.SessionIdleTimerInterval;
                    t.Log("Session Idle Timer Interval= {0} minutes.", tempIdleTimeOut);
                }
                catch (UnauthorizedAccessException ex)
                {
                    t.Except(ex);
                }
                catch (InvalidOperationException ex)
                {
                    t.Except(ex);
                }
                _idleTimeOut = tempIdleTimeOut;
                if (_idleTimeOut < MinimumTimerInterval)
                {
                    t.Log(FunctionTraceLevel.Normal, Resources.Timers_IdleTimeOutTooSmall);
                    _idleTimeOut = MinimumTimerInterval;
                }
                if (_idleTimeOut > MaximumTimerInterval)
                {
                    t.Log(FunctionTraceLevel.Normal, Resources.Timers_IdleTimeOutTooBig);
                    _idleTimeOut = MaximumTimerInterval;
                }
                _idleTimeOut *= 60 * 1000;
            }
            else
            {
                t.Log(FunctionTraceLevel.Normal, Resources.Timers_IdleTimerDisabled);
            }
            if (_idleTimerEnabled || _connectionTimerEnabled)
            {
                // One-shot 60-second timer; TimerHandler restarts it at the end of each tick.
                _sessionTimer = new System.Timers.Timer();
                _sessionTimer.Enabled = false;
                _sessionTimer.Interval = SessionTimerInterval;
                _sessionTimer.AutoReset = false;
                _sessionTimer.Elapsed += TimerHandler;
                _sessionTimerActive = true;
                _sessionTimer.Start();
            }
            return ret;
        }

        #region Thinwire Functions

        /// <summary>
        ///     Configure Thinwire parameters.
        /// </summary>
        /// <returns></returns>
        private bool InitializeThinwire()
        {
            // Opens the Thinwire channel and, only if the channel is bound, sends the settings and
            // maximum colour depth. Failures of those two IOCTLs are logged and ignored, so false
            // means only that the channel could not be opened or is not bound.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool outcome = false;

            using (VirtualChannel vcThinwire = new VirtualChannel("CTXTW  ", null, ThinwireBufferSize))
            {
                if (!vcThinwire.Open(_connection))
                {
                    t.Log(FunctionTraceLevel.Normal, Resources.ThinWireChannel_OpenFailed);
                }
                else if (vcThinwire.DeviceIoControl(Ioctl.IOCTL.ICA_VIRTUAL_BOUND, null, null))
                {
                    outcome = true;

                    ConfigurationManager ConfigManager = Singleton<ConfigurationManager>.Instance;
                    ICA_TW_SETTINGS_DATA settingsData;
                    settingsData = new ICA_TW_SETTINGS_DATA();
                    // One slot per _twParams entry, filled in the same order.
                    settingsData.TwRegSettings = new uint[_twParams.GetLength(0)];

                    //See if there's thinwire values in the registry.
                    RegistryKey thinwirePolicyKey;
                    try
                    {
                        thinwirePolicyKey = Registry.LocalMachine.
                            OpenSubKey("SOFTWARE\\OBROTRO\\PORTICA\\THINWIRE", RegistryKeyPermissionCheck.ReadSubTree);
                    }
                    catch (Exception e)
                    {
                        t.Except(e);
                    }

                    // Each slot starts at its default. ShimGetNumberValue fills it from group
                    // policy for the names it handles; for the others the configuration manager
                    // may override it.
                    for (int i = 0; i < _twParams.GetLength(0); i++)
                    {
                        settingsData.TwRegSettings[i] = _twParams[i].defaultValue;
                        if (ShimGetNumberValue(_twParams[i].configName, ref settingsData.TwRegSettings[i]) == false)
                        {
                            ConfigManager.GetNumberValue(_twParams[i].configName, ref settingsData.TwRegSettings[i]);
                        }

                        t.Log(FunctionTraceLevel.Verbose, "{0}={1}", _twParams[i].configName, settingsData.TwRegSettings[i]);
                    }

                    //Set Default FPS to max (which is what this used to be at)
                    settingsData.TwRegSettings[13] = 24;
                    //Now request the value from the GP Fx value.

                    //Do not honor any local values for the thinwire settings we are configuring for over GPFx
                    GraphicsAccessors gAccessors = new GraphicsAccessors(LockSetting.Forced, CacheSetting.Bypass);

                    // Index 13 (frames per second) and index 14 (persistent cache threshold) both
                    // end up taken from the graphics policy, replacing whatever the loop produced.
                    settingsData.TwRegSettings[13] = (uint)gAccessors.FramesPerSecond;
                    t.Log("MaxFramesPerSecond re-set to: {0}", settingsData.TwRegSettings[13]);
                    settingsData.TwRegSettings[14] = DEFAULT_THIN16_PERSTCACHE_BANDWIDTH_THRESHOLD_INBITSPS;
                    settingsData.TwRegSettings[14] = (uint)gAccessors.PersistentCache;

                    using (var settingBuff = UnmanagedBuffer.AllocCopy(settingsData, MethodBase.GetCurrentMethod()))
                    {
                        outcome = vcThinwire.DeviceIoControl(Ioctl.IOCTL.ICA_SET_THINWIRE_SETTINGS, settingBuff, null);

                        if (outcome == false)                                           //CDE issues IOCTLs with incorrect structure. We will log this and keep going
                        {
                            t.Log(FunctionTraceLevel.Normal, "IOCTL_ICA_SET_THINWIRE_SETTINGS failed.  Failure ignored.");
                            outcome = true;
                            EventLog.ObrotroProvider.EventWriteErrorIcaSetThinwireSettings("");
                        }
                    }

                    ICA_MAX_COLOR_DEPTH pMaxColorDepth = new ICA_MAX_COLOR_DEPTH();
                    pMaxColorDepth.reserved = 0;
                    pMaxColorDepth.MaxColorDepth = 32;          // HDX Max Render Quality

                    using (var maxColorDepthBuff = UnmanagedBuffer.AllocCopy(pMaxColorDepth, MethodBase.GetCurrentMethod())) //setting it to 32 bbp. TW does not go above 24bpp, but Stack does.
                    {
                        outcome = vcThinwire.DeviceIoControl(Ioctl.IOCTL.ICA_SET_MAX_COLOR_DEPTH, maxColorDepthBuff, null);
                        if (outcome == false)
                        {
                            t.Log(FunctionTraceLevel.Normal, "IOCTL_ICA_SET_MAX_COLOR_DEPTH failed for {0}bpp.  Failure ignored.", pMaxColorDepth.MaxColorDepth);
                            EventLog.ObrotroProvider.EventWriteErrorIcaSetMaxColorDepth("");
                            outcome = true;
                        }
                    }
                }
                else
                {
                    t.Log(FunctionTraceLevel.Normal, Resources.ThinWireChannel_NotBound);
                }
            }
            t.Exit("Return:{0}", outcome);
            return outcome;
        }

        /// <summary>
        /// Find licensing model
        /// </summary>
        /// <returns>licensing model that this agent is using</returns>
        private string GetLicensingModel()
        {
            // Reads LicensingModel from the agent state key. Returns the empty string when the key
            // or value is missing or the read throws.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Assume that licensing model is not set
            string LicensingModel = "";

            // Open subkey with licensing model information and retrieve regystry value containing licensing model
            try
            {
                using (RegistryKey licensingModelKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Obrotro\\VirtualDesktopAgent\\State", RegistryKeyPermissionCheck.ReadSubTree))
                {
                    if (licensingModelKey != null)
                    {
                        object registryLicensingModel = licensingModelKey.GetValue("LicensingModel");
                        if (registryLicensingModel != null)
                        {
                            LicensingModel = registryLicensingModel.ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                t.Except(e);
            }

            // Exit
            t.Exit("Return: \"{0}\"", LicensingModel);
            return LicensingModel;
        }

        /// <summary>
        ///     Initialize client data and and transmit configured values to hotcache.
        /// </summary>
        /// <param name="bAcrConnection">true to indicate if session is from an acr connection</param>
        /// <returns>successful operation flag</returns>
        private bool InitClientData(in bool bAcrConnection)
        {
            // Reads client data from the stack into _clientConfig and asks the broker whether the
            // initial program is a published app; an unknown answer ends initialization with
            // false. It then publishes client details to machine-wide PicaSessionParameters, to
            // per-session SessionParameters and to the configuration document. Returns true only
            // if the stack hands over credentials after the configuration update. Exceptions while
            // writing policy are logged and do not change the result.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool outcome = false;
            ConfigurationDocument doc = new ConfigurationDocument();
            _clientConfig = new PICADDAPI_CONFIG();

            if (_stack.GetClientData(ref _clientConfig))
            {
                //Log appropriate data for troubleshooting
                t.Log(FunctionTraceLevel.Lowest, "ClientName {0} SerialNumber {1} Session Id {2} LaunchRef {3}", _clientConfig.ClientName, _clientConfig.SerialNumber, ID, _clientConfig.LaunchRef);

                //Populate PicaSessionParameters
                try
                {
                    PicaSessionParametersAccessors picaSettings = new PicaSessionParametersAccessors(LockSetting.Forced, CacheSetting.Bypass);
                    SessionParametersAccessors sessionSettings = new SessionParametersAccessors(LockSetting.Forced, CacheSetting.Bypass);
                    List<string> appNames = new List<string>();
                    // The encryption level is stored as an int so that CONNECTION_RESUME can later
                    // compare the stored setting with a new client's level.
                    int clientEncryptLevel = (int)_clientConfig.ClientEncryptionLevel;

                    // Must run after _clientConfig is filled, because it reads InitialProgram and
                    // LaunchRef.
                    INITIAL_PROGRAM_TYPE InitialProgramType = RetrieveIsPublishedApp(bAcrConnection);

                    if (InitialProgramType == INITIAL_PROGRAM_TYPE.INITIAL_PROGRAM_TYPE_UNKNOWN)
                    {
                        t.Log(FunctionTraceLevel.Normal, "Initial program type unknown.");
                        //return false => ica session initialization failed.
                        return false;
                    }

                    IsPublishedApp = (InitialProgramType == INITIAL_PROGRAM_TYPE.INITIAL_PROGRAM_TYPE_APP);

                    // Machine-wide parameters are written first. The per-session writes below read
                    // them back from picaSettings, keyed by session ID.
                    PolicyWriter.SetSetting(picaSettings, "ClientName", _clientConfig.ClientName);
                    PolicyWriter.SetSetting(picaSettings, "ClientAddressFamily", (int)_clientConfig.ClientSockAddress.AddressFamily);
                    IPAddress iPAddr = _clientConfig.ClientSockAddress.IPAddress;
                    PolicyWriter.SetSetting(picaSettings, "ClientAddress", iPAddr.ToString());
                    PolicyWriter.SetSetting(picaSettings, "ClientDirectory", _clientConfig.ClientDirectory);
                    PolicyWriter.SetSetting(picaSettings, "EncryptionLevel", clientEncryptLevel);
                    PolicyWriter.SetSetting(picaSettings, "ClientHardwareId", (int)_clientConfig.SerialNumber);
                    PolicyWriter.SetSetting(picaSettings, "ClientProductId", (int)_clientConfig.ClientProductId);
                    PolicyWriter.SetSetting(picaSettings, "HRes", (int)_clientConfig.HorizontalRes);
                    PolicyWriter.SetSetting(picaSettings, "VRes", (int)_clientConfig.VerticalRes);
                    PolicyWriter.SetSetting(picaSettings, "WorkDirectory", _clientConfig.WorkDirectory);
                    PolicyWriter.SetSetting(picaSettings, "UIModuleVersionH", (int)_clientConfig.WDVersionHigh);
                    PolicyWriter.SetSetting(picaSettings, "UIPreferredIconBPP", (int)_clientConfig.PreferredIconBPP);
                    PolicyWriter.SetSetting(picaSettings, "PublishedName", ParsePublishedName(_clientConfig.InitialProgram));
                    PolicyWriter.SetSetting(picaSettings, "ClientVersion", _clientConfig.ClientVersion);
                    PolicyWriter.SetSetting(picaSettings, "ClientBuildNumber", (int)_clientConfig.ClientBuildNumber);
                    PolicyWriter.SetSetting(picaSettings, "WanScalersPresent", _clientConfig.bWanScalersPresent);
                    PolicyWriter.SetSetting(picaSettings, "IsNsapAllowed", _clientConfig.bNsapAllowed);
                    PolicyWriter.SetSetting(picaSettings, "LicensingModel", GetLicensingModel());
                    PolicyWriter.SetSetting(picaSettings, "IsPublishedApp", IsPublishedApp);
                    PolicyWriter.SetSetting(picaSettings, "ConnectionId", (int)_connection.ConnectionId);

                    if (!String.IsNullOrEmpty(_connection.TransactionId))
                    {
                        PolicyWriter.SetSetting(picaSettings, "TransactionID", _connection.TransactionId);
                    }
                    else
                    {
                        t.Log(FunctionTraceLevel.Lowest, "Transaction ID is null");
                    }

                    // Starts as None; CONNECTION_RESUME replaces it when an HDX Direct connection
                    // is reported.
                    string hdxDirectStatus = "None";
                    PolicyWriter.SetSetting(picaSettings, "HDXDirectStatus", hdxDirectStatus);
                    if (IsPublishedApp)
                    {
                        PolicyWriter.SetSetting(picaSettings, "InitialProgram", _clientConfig.InitialProgram);
                    }
                    else
                    {
                        PolicyWriter.SetSetting(picaSettings, "InitialProgram", string.Empty);
                    }

                    // Use temp variables to make trace easier, parenthesis clarify which operation has GreaterThanEqualTo precedence in one line statements
                    t.Log(FunctionTraceLevel.Lowest, "HRes {0} VRes {1}", _clientConfig.HorizontalRes.ToString(), _clientConfig.VerticalRes.ToString());


                    // Adding FLAG_CLIENT_UI_SEAMLESS if the client supports seamlesshdx
                    int uiModuleFlags = 0;
                    // Only the seamless bit is ever set here, so the value is 0 or 16.
                    if (_clientConfig.IsSeamless)
                    {
                        uiModuleFlags = (int)UiModuleFlags.UI_C2H_SEAMLESS;
                    }
                    PolicyWriter.SetSetting(picaSettings, "UIModuleFlags", uiModuleFlags);

                    // Add IP Address and Address Family for Remote Connection
                    string remoteConnectedAddress = string.Empty;
                    int remoteConnectedAddressFamily = 0;
                    if (RemoteIPAddr != null)
                    {
                        try
                        {
                            remoteConnectedAddress = RemoteIPAddr.ToString();

                            // Family codes: 1 for IPv4, 2 for IPv6, 0 for anything else. If
                            // formatting throws, the empty address and family 0 are kept.
                            if (RemoteIPAddr.AddressFamily == AddressFamily.InterNetwork)
                            {
                                remoteConnectedAddressFamily = 1;
                            }
                            else if (RemoteIPAddr.AddressFamily == AddressFamily.InterNetworkV6)
                            {
                                remoteConnectedAddressFamily = 2;
                            }
                            else
                            {
                                remoteConnectedAddressFamily = 0;
                            }
                        }
                        catch (Exception except)
                        {
                            t.Except(except);
                        }
                    }

                    PolicyWriter.SetSetting(picaSettings, "ConnectedViaIpAddress", remoteConnectedAddress);
                    PolicyWriter.SetSetting(picaSettings, "ConnectedViaIpAddressFamily", remoteConnectedAddressFamily);

                    //Now write out the PICA sessions parameters to each session
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "ClientName", picaSettings.ClientName);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "ClientAddress", picaSettings.ClientAddress);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "ClientAddressFamily", picaSettings.ClientAddressFamily);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "ClientBuildNumber", picaSettings.ClientBuildNumber);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "ClientVersion", picaSettings.ClientVersion);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "ClientHardwareId", picaSettings.ClientHardwareId);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "ClientProductId", picaSettings.ClientProductId);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "EncryptionLevel", picaSettings.EncryptionLevel);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "HRes", picaSettings.HRes);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "VRes", picaSettings.VRes);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "WorkDirectory", picaSettings.WorkDirectory);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "UIModuleVersionH", picaSettings.UIModuleVersionH);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "UIModuleFlags", picaSettings.UIModuleFlags);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "UIPreferredIconBPP", picaSettings.UIPreferredIconBPP);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "PublishedName", picaSettings.PublishedName);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "WanScalersPresent", picaSettings.WanScalersPresent);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "IsNsapAllowed", picaSettings.IsNsapAllowed);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "UIModuleFlags", picaSettings.UIModuleFlags);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "ConnectedViaIpAddress", picaSettings.ConnectedViaIpAddress);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "ConnectedViaIpAddressFamily", picaSettings.ConnectedViaIpAddressFamily);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "ConnectionId", picaSettings.ConnectionId);
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "HDXDirectStatus", picaSettings.HDXDirectStatus);

                    if (!String.IsNullOrEmpty(_connection.TransactionId))
                    {
                        PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "TransactionID", _connection.TransactionId);
                    }
                    else
                    {
                        t.Log(FunctionTraceLevel.Lowest, "Transaction ID is null");
                    }
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "IsPublishedApp", picaSettings.IsPublishedApp);

                    // A published app records its initial program and an empty desktop name. A
                    // desktop stores the initial program as the desktop name and leaves
                    // InitialProgram empty.
                    if (IsPublishedApp)
                    {
                        PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "InitialProgram", picaSettings.InitialProgram);
                        PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "DesktopName", string.Empty);
                    }
                    else
                    {
                        PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "InitialProgram", string.Empty);
                        PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "DesktopName", picaSettings.InitialProgram);
                    }
                    PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "AppNames", appNames);

                    // Setup the registry with connection Id mapped to session Id
                    SetupConnectionId();
                }
                catch (Exception e)
                {
                    t.Log(FunctionTraceLevel.Lowest, "{0}", e.ToString());
                }

                // Client values also go into the configuration document. After
                // ConfigurationManager.Update, SetThinwire reads resolution and colour depth back
                // from it.
                doc.Set(ConfigClient.KeyboardLayout, _clientConfig.KeyboardLayout);
                doc.Set(ConfigClient.KeyboardType, _clientConfig.KeyboardType);
                doc.Set(ConfigClient.PreferredIconBPP, _clientConfig.PreferredIconBPP);
                doc.Set(ConfigClient.KeyboardSubType, _clientConfig.KeyboardSubType);
                doc.Set(ConfigClient.KeyboardFunctionKey, _clientConfig.KeyboardFunctionKey);
                doc.Set(ConfigClient.InputLocale, _clientConfig.InputLocale);
                doc.Set(ConfigClient.MaxColorDepth, _clientConfig.MaxColorDepth);
                doc.Set(ConfigClient.HorizontalResolution, _clientConfig.HorizontalRes);
                doc.Set(ConfigClient.VerticalResolution, _clientConfig.VerticalRes);
                doc.Set(ConfigClient.EncodingType, _clientConfig.EncodingType);
                doc.Set(ConfigClient.SerialNumber, _clientConfig.SerialNumber);
                doc.Set(ConfigClient.BuildNumber, _clientConfig.ClientBuildNumber);
                doc.Set(ConfigClient.Version, _clientConfig.ClientVersion);
                doc.Set(ConfigClient.HardwareId, _clientConfig.ClientHardwareId);
                doc.Set(ConfigClient.ProductId, (uint)_clientConfig.ClientProductId);
                doc.Set(ConfigClient.MousePresent, _clientConfig.MousePresent);
                doc.Set(ConfigClient.DoubleClick, _clientConfig.ClientDoubleClickSupport);
                doc.Set(ConfigClient.EnableWindowsKey, _clientConfig.EnableWindowsKey);
                doc.Set(ConfigClient.IsAutoReconnect, _clientConfig.IsAutoReconnect);
                doc.Set(ConfigClient.IsPassthrough, _clientConfig.IsPassthrough);
                doc.Set(ConfigClient.IsSeamless, _clientConfig.IsSeamless);
                doc.Set(ConfigClient.PromptForPassword, _clientConfig.PromptForPassword);
                doc.Set(ConfigClient.DisableCtrlAltDel, _clientConfig.DisableCtrlAltDel);
                doc.Set(ConfigClient.HighestVersion, (uint)_clientConfig.HightestSupportedVersion);
                doc.Set(ConfigClient.LowestVersion, (uint)_clientConfig.LowestSupportedVersion);
                doc.Set(ConfigClient.EncryptionLevel, (uint)_clientConfig.ClientEncryptionLevel);
                doc.Set(ConfigClient.AddressFamily, (uint)_clientConfig.ClientSockAddress.AddressFamily);
                var clientIP = _clientConfig.ClientSockAddress.IPAddress;
                doc.Set(ConfigClient.Address, clientIP.ToString());
                doc.Set(ConfigClient.Name, _clientConfig.ClientName);
                doc.Set(ConfigClient.WDVersionHigh, _clientConfig.WDVersionHigh);
                doc.Set(ConfigClient.IcaBufferLength, _clientConfig.ICABufferLength);
                doc.Set(ConfigClient.Directory, _clientConfig.ClientDirectory);
                doc.Set(ConfigSession.InitialProgram, _clientConfig.InitialProgram);
                doc.Set(ConfigSession.PublishedName, ParsePublishedName(_clientConfig.InitialProgram));
                doc.Set(ConfigSession.WorkDirectory, _clientConfig.WorkDirectory);

                //query WanScaler configuration
                _sessionWanScalerConfig = new WANSCALER_QUERY_OPTIMIZED_OUTBUF();
                // WAN scaler values are added only when the stack returns them; otherwise
                // _sessionWanScalerConfig stays the empty struct created above.
                if (_stack.GetWanScalerConfig(ref _sessionWanScalerConfig))
                {
                    doc.Set(ConfigSession.WanScalerIcaClientProtocolVersion, (uint)_sessionWanScalerConfig.IcaClientProtocolVersion);
                    doc.Set(ConfigSession.WanScalerIcaClientFlags, _sessionWanScalerConfig.IcaClientFlags);
                    doc.Set(ConfigSession.WanScalerClientWsProtocolVersion, (uint)_sessionWanScalerConfig.ClientWsProtocolVersion);
                    doc.Set(ConfigSession.WanScalerClientWsFlags, _sessionWanScalerConfig.ClientWsFlags);
                    doc.Set(ConfigSession.WanScalerServerWsProtocolVersion, (uint)_sessionWanScalerConfig.ServerWsProtocolVersion);
                    doc.Set(ConfigSession.WanScalerServerWsFlags, _sessionWanScalerConfig.ServerWsFlags);
                    doc.Set(ConfigSession.WanScalerCpsServerProtocolVersion, (uint)_sessionWanScalerConfig.CpsServerProtocolVersion);
                    doc.Set(ConfigSession.WanScalerCpsServerFlags, _sessionWanScalerConfig.CpsServerFlags);
                    doc.Set(ConfigSession.WanScalerCompressionDisabled, _sessionWanScalerConfig.bCompressionDisabled);
                    doc.Set(ConfigSession.WanScalerPrinterCompressionDisabled, _sessionWanScalerConfig.bPrinterCompressionDisabled);
                    doc.Set(ConfigSession.WanScalerSessionReliabilityDisabled, _sessionWanScalerConfig.bSessionReliabilityDisabled);
                }

                // query client monitor layout
                if (!_stack.GetClientMonitorLayout(ref _clientMonLayout))
                {
                    t.Log("Failed to get Client Monitor Layout");
                }

                try
                {
                    // The document is applied before credentials are fetched. A
                    // ConfigurationException skips the credential step and leaves the result
                    // false.
                    Singleton<ConfigurationManager>.Instance.Update(doc.CreateXml("Config", "Portica.xsd"));
                    ClientCredentials tempCred;
                    if (_stack.GetCredentials(out tempCred, _clientConfig))
                    {
                        _credentials = tempCred;
                        outcome = true;
                        if (_credentials != null && _credentials.Ticket != null)
                        {
                            // The logon ticket is also published as an NSAP value on the Base
                            // Channel for this session.
                            Singleton<CtxNsapProv>.Instance.NsapSetStringValue("Base Channel", _SessionID, "logonTicket", _credentials.Ticket.ToString(), null);
                        }
                    }
                }
                catch (ConfigurationException e)
                {
                    t.Except(e);
                }
                // build launch info to be used to check if this user should have permission to launch this single app session
                try
                {
                    // For a published app, fetches the broker's launch information that
                    // IsUserAllowedToLaunchApp uses later. Errors are logged and leave
                    // _appLaunchInfo as it was.
                    if (IsPublishedApp)
                    {
                        string appName = ParsePublishedName(ClientConfig.InitialProgram);
                        if (!string.IsNullOrEmpty(appName))
                        {
                            _appLaunchInfo = Singleton<BrokerAgentFacade>.Instance.BrokerAgentGetAppLaunchInfo2(appName);
                        }
                    }
                }
                catch (Exception e)
                {
                    t.Except(e);
                }
            }
            t.Exit();
            return outcome;
        }

        /// <summary>
        /// Sets the connectionId in a registry with current session ID
        /// As Stack needs to know sessionId to open VCs, GPFx cannot be used, hence the need for plain old registry.
        /// </summary>
        /// <returns> True if the value was set  correctly. False if error occured.</returns>
        internal bool SetupConnectionId()
        {
            // Maps connection to session in the registry. A DWORD named after the connection ID
            // gets the session ID as its value; e.g. connection 7 in session 3 gives value "7" =
            // 3. Returns false if the key cannot be created or the write throws.
            bool rtn = true;
            string sConnectionId = _connection.ConnectionId.ToString();

            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                using (RegistryKey ctxConnectionsKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Obrotro\\ICA\\Session\\CtxConnections", RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    if (ctxConnectionsKey != null)
                    {
                        ctxConnectionsKey.SetValue(sConnectionId, _SessionID, RegistryValueKind.DWord);
                    }
                    else
                    {
                        rtn = false;
                    }
                }
            }
            catch (Exception e)
            {
                rtn = false;
                t.Except(e);
            }

            return rtn;
        }
        internal bool IsUserAllowedToLaunchApp(string domainName, string userName)
        {
            // An absent or empty allowed-user list admits everyone. Otherwise SeamlessAppManager
            // checks the domain and user against the listed SIDs.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool allowed = false;
            if (_appLaunchInfo.AllowedUsers == null || _appLaunchInfo.AllowedUsers.Length == 0)
            {
                allowed = true;
            }
            else
            {
                allowed = SeamlessAppManager.IsUserInAllowedSidList(domainName, userName, _appLaunchInfo.AllowedUsers);
            }
            t.Log("UserName={0}, DomainName={1}, isAllowed={2}", userName, domainName, allowed);
            t.Exit();

            return allowed;
        }

        private string ParsePublishedName(string initialProgram)
        {
            // Extracts the published name from the initial program, which must not be null.
            // "#Notepad" gives "Notepad", and "#\"My App\" args" gives "My App". Without a closing
            // quote, "#\"abc" gives "\"abc". A program without a leading '#', or the single
            // character "#", gives the empty string, which RetrieveIsPublishedApp treats as not
            // published.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            string shortname = string.Empty;
            if (initialProgram.Length > 1 && initialProgram[0] == CTX_APP_DELIMITER)
            {
                if (initialProgram.Length > 2 && initialProgram[1] == CTX_APP_DELIMITER_LFN) // LFN app name
                {
                    // The search for the closing quote starts after the opening one. A result of 2
                    // or less (only -1 is possible) means the quote is never closed.
                    int offset = initialProgram.IndexOf(CTX_APP_DELIMITER_LFN, 2);
                    if (offset > 2)
                    {
                        shortname = initialProgram.Substring(2, offset - 2);
                    }
                    else
                    {
                        shortname = initialProgram.Substring(1);
                    }
                }
                else
                {
                    shortname = initialProgram.Substring(1);
                }
            }

            t.Exit();
            return shortname;
        }

        private void RetrieveClientModuleData()
        {
            // Two-call pattern. It tries a 1024-byte buffer first, and if the stack answers
            // ERROR_MORE_DATA it retries once with the size the stack reported. Any other error,
            // or a failed retry, leaves an empty array.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            uint rc = 0;

            // first call to see how much memory is needed
            uint neededSize = 0;
            bool haveData = false;

            using (UnmanagedBuffer buf = new UnmanagedBuffer(1024, MethodBase.GetCurrentMethod()))
            {
                if (_stack != null)
                    rc = _stack.DeviceIoControl(Ioctl.IOCTL.ICA_STACK_QUERY_MODULE_DATA, null, buf, out neededSize);

                if (rc == 0)
                {
                    _clientModuleData = buf.ToByteArray();
                }
                else if (rc == ERROR_MORE_DATA)
                {
                    haveData = true;
                    t.Log("Client Module Data effective length (from first call to DeviceIoControl): {0}", neededSize);
                }
                else
                {
                    _clientModuleData = new byte[0];
                }
            }

            if (haveData)
            {
                using (UnmanagedBuffer buf = new UnmanagedBuffer(neededSize, MethodBase.GetCurrentMethod()))
                {
                    if (_stack != null)
                        rc = _stack.DeviceIoControl(Ioctl.IOCTL.ICA_STACK_QUERY_MODULE_DATA, null, buf, out neededSize);

                    if (rc == 0)
                    {
                        _clientModuleData = buf.ToByteArray();
                    }
                    else
                    {
                        _clientModuleData = new byte[0];
                    }
                }
            }

            t.Log("Retrieved Client Module Data byte array length: {0}", _clientModuleData.Length);

            t.Exit();
        }

        /// <summary>
        ///     Assign user information to the session.
        /// </summary>
        /// <param name="username">username to set</param>
        /// <param name="domain">domain to set</param>
        /// <returns>False if the SetClientData function fails to retrieve and or declare any buffer spaces</returns>
        public bool SetClientDetails(string username, string domain)
        {
            // Pushes user, domain, server name, session ID and session type into the stack's
            // client data, and mirrors them, the agent version and the client identity as NSAP
            // values. Returns false only when there is no stack.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool outcome = false;
            string serverVersion = "";

            if (_stack != null)
            {
                t.Log(FunctionTraceLevel.Detail, "SetClientData User:{0} Domain:{1} Server:{2}", username, domain, System.Environment.MachineName);
                _stack.SetClientData("CTXUSRN", username);
                _stack.SetClientData("CTXDOMN", domain);
                _stack.SetClientData("CTXSRVR", System.Environment.MachineName);
                // The trailing space keeps the tag seven characters long like the others.
                _stack.SetClientData("CTXSID ", _SessionID.ToString());
                if (IsPublishedApp)
                {
                    Singleton<CtxNsapProv>.Instance.NsapSetStringValue("Base Channel", _SessionID, "sessionType", "Published Application", null);
                    _stack.SetClientData("CTXTYPE", "Published Application");
                }
                else
                {
                    Singleton<CtxNsapProv>.Instance.NsapSetStringValue("Base Channel", _SessionID, "sessionType", "Published Desktop", null);
                    _stack.SetClientData("CTXTYPE", "Published Desktop");
                }
                _stack.SetDiagnosticInfo();

                try
                {
                    using (RegistryKey ctxVersionKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Obrotro\\Versions\\Obrotro Virtual Desktop Agent", RegistryKeyPermissionCheck.ReadSubTree))
                    {
                        if (ctxVersionKey != null)
                        {
                            // The version string is the key's default (unnamed) value; a missing
                            // key or an error skips the NSAP value without failing.
                            serverVersion = (string)ctxVersionKey.GetValue("");
                            if (serverVersion != null)
                            {
                                Singleton<CtxNsapProv>.Instance.NsapSetStringValue("Base Channel", _SessionID, "serverVersion", serverVersion.ToString(), null);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    t.Except(e);
                }

                Singleton<CtxNsapProv>.Instance.NsapSetStringValue("Base Channel", _SessionID, "userName", username.ToString(), null);
                Singleton<CtxNsapProv>.Instance.NsapSetStringValue("Base Channel", _SessionID, "domainName", domain.ToString(), null);
                Singleton<CtxNsapProv>.Instance.NsapSetStringValue("Base Channel", _SessionID, "serverName", System.Environment.MachineName.ToString(), null);
                Singleton<CtxNsapProv>.Instance.NsapSetNumericValue("Base Channel", _SessionID, "clientSerialNumber", _clientConfig.SerialNumber, null);
                Singleton<CtxNsapProv>.Instance.NsapSetNumericValue("Base Channel", _SessionID, "clientType", _clientConfig.ClientProductId, null);
                Singleton<CtxNsapProv>.Instance.NsapSetStringValue("Base Channel", _SessionID, "clientVersion", _clientConfig.ClientVersion, null);

                outcome = true;
            }

            t.Exit();
            return outcome;
        }

        /// <summary>
        ///     Retrieve a copy of the credentials for this session and relinquish ownership of the
        ///     stored instance
        /// </summary>
        /// <returns>the retrieved copy of the clients credentials for this session</returns>
        public ClientCredentials TakeOwnershipOfCredentials()
        {
            // After this call SafeDisposeObj no longer disposes the credentials, and the caller
            // owns them. Returns null if they were already taken or never obtained.
            ClientCredentials tempCredentials = _credentials;
            _credentials = null;
            return tempCredentials;
        }

        /// <summary>
        ///     Give up ownership of the credentials for this session
        /// </summary>
        /// <param name="credentials">credentials for the session</param>
        public void GiveupOwnershipOfCredentials(ref ClientCredentials credentials)
        {
            // Makes this session responsible again for disposing the credentials in
            // SafeDisposeObj.
            _credentials = credentials;
        }

        //////////////////////////////////////////////////////////////////////////
        // Aad SSON support

        private void ProcessAADNonceRequest(Guid correlationId)
        {
            // A result of 0 means the worker started, and the answer reaches the stack later
            // through ProcessAADNonceAsyncResponse or the worker. A non-zero code (busy or failed
            // start) is reported to the stack at once with an empty nonce.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Lowest, "CorrelationId: {0}", correlationId);
            uint result = StartAADNonceRequestWorker(correlationId);
            // Preventing SendAADNonceIoctlToStack in case of 0 which will indicate start of AADNonceRequestWorker operation
            if (result != 0)
            {
                SendAADNonceIoctlToStack(new byte[0], correlationId, (int)result);
            }
            t.Exit();
        }

        // receives results from SessionAgent (not sent to stack)
        private uint StartAADNonceRequestWorker(Guid correlationId)
        {
            // Allows one request at a time: a worker that is still running gives the busy code. If
            // starting the thread throws, the field is cleared and the start-failed code returned.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Lowest, "CorrelationId: {0}", correlationId);
            uint result = 0;
            if (_aADNonceRequestWorkerThread == null)
            {
                try
                {
                    // Reset so that a stop left over from an earlier worker does not end the new
                    // worker's wait immediately.
                    _aADNonceRequestWorkerStopEvent.Reset();
                    _aADNonceRequestWorkerThread = new Thread(() =>
                    {
                        AADNonceRequestWorkerMain(correlationId);
                    }
                    );
                    _aADNonceRequestWorkerThread.Start();
                }
                catch (Exception e)
                {
                    t.Except(e);
                    _aADNonceRequestWorkerThread = null;
                    result = AADNonceResultStartFailed;
                }
            }
            else
            {
                t.Log(FunctionTraceLevel.Normal, "Detected an exising pending request for AAD Nonce from console session => give up requesting AAD Nonce from console session SessionAgent");
                result = AADNonceResultBusy;
            }
            t.Exit("Result: {0}", result);
            return result;
        }

        // called only from Portica main thread (any other way might cause deadlocks)
        private void StopAADNonceRequestWorker()
        {
            // Copies the field first, because the worker clears it as it exits.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Lowest);
            Thread thread = _aADNonceRequestWorkerThread;
            if (thread != null)
            {
                // Signalling makes a pending registration wait return index 1. The join then waits
                // for the worker with no time limit.
                _aADNonceRequestWorkerStopEvent.Set();
                thread.Join();
                _aADNonceRequestWorkerStopEvent.Reset();
                _aADNonceRequestWorkerThread = null;
            }
            t.Exit();
        }

        // can be called only by _aADNonceRequestWorkerThread
        private void AADNonceRequestWorkerMain(Guid correlationId)
        {
            // Sends the request to the console session's SessionAgent. If none is registered yet,
            // it waits up to 30 seconds for registration or the stop event, and every outcome
            // other than registration sends a failure result to the stack. On success it only
            // sends MsgSSOnAADNonceReq; the nonce arrives later through
            // ProcessAADNonceAsyncResponse. It clears the stop event and its own thread field when
            // done, so a new request can start.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Lowest, "CorrelationId: {0}", correlationId);
            try
            {
                // -1 means no session is attached to the console; that case reports the busy code.
                int sessionId = Wtsapi32.WTSGetActiveConsoleSessionId();

                // no session attached to console is unexpected, but it may be a temporary transition state
                if (sessionId != -1)
                {
                    bool communicationChannelReady = false;

                    //
                    // It is quite common to have new session attached to console, but not having SessionAgent registered yet, 
                    // especially for cases when logon experience takes couple seconds (e.g. when waiting for online Group Policies)
                    //
                    // => in such cases we will wait for timeout specified
                    //
                    if (!Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(sessionId))
                    {
                        t.Log(FunctionTraceLevel.Low, "SessionAgent is not registered for sessionId: {0} => begin to wait {1} milliseconds for SessionAgent to register", sessionId, AADNonceRequestSessionAgentTimeout);

                        WaitHandle waitHandle = Singleton<CommunicationChannelsFacade>.Instance.SessionAgentGetRegisteredWaitHandle(sessionId);

                        // Index 0 is SessionAgent registration and index 1 is the stop event.
                        int result = WaitHandle.WaitAny(
                            new WaitHandle[] { waitHandle, _aADNonceRequestWorkerStopEvent },
                            AADNonceRequestSessionAgentTimeout);

                        if (result == 0)
                        {
                            t.Log(FunctionTraceLevel.Low, "Finished to wait for SessionAgent to be registered for sessionId: {0}", sessionId);
                            communicationChannelReady = true;
                        }
                        else if (result == 1)
                        {
                            t.Log(FunctionTraceLevel.Normal, "Shutdown while waiting for SessionAgent to be registered for sessionId: {0} => give up requesting AAD Nonce from console session SessionAgent", sessionId);
                            SendAADNonceIoctlToStack(new byte[0], correlationId, AADNonceResultStartFailed);
                        }
                        else if (result == WaitHandle.WaitTimeout)
                        {
                            t.Log(FunctionTraceLevel.Normal, "Timeout while waiting for SessionAgent to be registered for sessionId: {0} => give up requesting AAD Nonce from console session SessionAgent", sessionId);
                            SendAADNonceIoctlToStack(new byte[0], correlationId, AADNonceResultStartFailed);
                        }
                        else
                        {
                            t.Log(FunctionTraceLevel.Normal, "Unexpected index: {0} returned by WaitHandle.WaitAny while waiting for SessionAgent to be registered for sessionId: {1} => give up requesting AAD Nonce from console session SessionAgent", result, sessionId);
                            SendAADNonceIoctlToStack(new byte[0], correlationId, AADNonceResultStartFailed);
                        }
                    }
                    else
                    {
                        communicationChannelReady = true;
                    }

                    // if communication channel is ready => send message
                    if (communicationChannelReady)
                    {
                        MsgSSOnAADNonceReq msg = new MsgSSOnAADNonceReq(correlationId);
                        t.Log(FunctionTraceLevel.Low, "Sending (asynchronous) MsgSSOnAADNonceReq with correlationId: {0}", correlationId);
                        Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(sessionId, msg);
                    }
                }
                else
                {
                    t.Log(FunctionTraceLevel.Normal, "Detected that no session is currently attached to console (unexpected) => give up requesting AAD Nonce from console session SessionAgent");
                    SendAADNonceIoctlToStack(new byte[0], correlationId, AADNonceResultBusy);
                }
            }
            catch (Exception e)
            {
                t.Except(e);
            }
            _aADNonceRequestWorkerStopEvent.Reset();
            _aADNonceRequestWorkerThread = null;
            t.Exit();
        }

        // result comes from SessionAgent (e.g. as response to MsgSSOnAADNonceReq or MsgSSOnAADNonceCtrlChgd etc) => we need to send it to stack
        public void ProcessAADNonceAsyncResponse(byte[] nonce, Guid correlationId, int result)
        {
            // Forwards a SessionAgent reply to the stack unchanged; it can run on any thread.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Lowest, "Nonce Size: {0} CorrelationId: {1} Result: {2}", nonce.Length, correlationId, result);
            SendAADNonceIoctlToStack(nonce, correlationId, result);
            t.Exit();
        }

        // can be called from any thread (no persistent ownership required)
        private void SendAADNonceIoctlToStack(byte[] nonce, Guid correlationId, int result)
        {
            // Sends the nonce result to the stack; an empty nonce with a non-zero result is how
            // failures are reported. Errors and exceptions are only logged.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Lowest, "Nonce Size: {0} CorrelationId: {1} Result: {2}", nonce.Length, correlationId, result);
            try
            {
                ICA_AAD_SSON_INFO info = new ICA_AAD_SSON_INFO();
                info.Type = AADSSONINFOTYPE.AADSSONINFOTYPE_NONCE;
                info.Result = (uint)result;
                info.CorrelationId = correlationId;
                info.NonceSize = (uint)nonce.Length;

                // One buffer holds the ICA_AAD_SSON_INFO header followed by the nonce bytes, and
                // NonceSize tells the stack how many bytes follow.
                using (UnmanagedBuffer data = UnmanagedBuffer.AllocCopy(info, nonce, MethodBase.GetCurrentMethod()))
                {
                    if (_stack != null)
                    {
                        if (!_stack.DeviceIoControl(Ioctl.IOCTL.ICA_STACK_AAD_SSON_INFO, data, null))
                        {
                            t.Log(FunctionTraceLevel.Normal, "IcaHandle.DeviceIoControl failed => unable to send ICA_STACK_AAD_SSON_INFO (AAD Nonce) to Stack");
                        }
                    }
                    else
                    {
                        t.Log(FunctionTraceLevel.Normal, "Stack IcaHandle is null => unable to send ICA_STACK_AAD_SSON_INFO (AAD Nonce) to Stack");
                    }
                }
            }
            catch (Exception e)
            {
                t.Except(e);
            }
            t.Exit();
        }

        /// <Note>
        ///     Name is using Names to demonstrated clear intent
        /// </Note>
        public void SetDisconnectEventForUser(string username, string domain)
        {
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            if (username != null && username != "" && domain != null && domain != "")
            {
                bool created;

                string UserName = domain + "\\" + username;

                try
                {
                    //
                    //  [2] Permit change (AKA acct change) = Before XP Pro SP2 this needed Full Control now Modify
                    //  [ RF.FB.SecCommonIssues.29PermitChange ]
                    //
                    EventWaitHandleAccessRule disStat = new EventWaitHandleAccessRule(UserName, EventWaitHandleRights.Modify, AccessControlType.Allow);
                    EventWaitHandleAccessRule thisSys = new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), EventWaitHandleRights.Modify, AccessControlType.Allow);
                    EventWaitHandleAccessRule fullRule = new EventWaitHandleAccessRule(WindowsIdentity.GetCurrent().Owner, EventWaitHandleRights.FullControl, AccessControlType.Allow);
                    EventWaitHandleAccessRule easeStat = new EventWaitHandleAccessRule(UserName, EventWaitHandleRights.FullControl, AccessControlType.Allow);

                    EventWaitHandleSecurity dacl = new EventWaitHandleSecurity();

                    EventWaitHandleSecurity traceDacl = new EventWaitHandleSecurity();


                    // Disconnect event: the user gets Modify, which is enough to set it,
                    // LocalSystem gets Modify and the process owner full control. The CDM event is
                    // the same except that the user gets full control.
                    dacl.AddAccessRule(disStat);
                    dacl.AddAccessRule(thisSys);
                    dacl.AddAccessRule(fullRule);

                    traceDacl.AddAccessRule(easeStat);
                    traceDacl.AddAccessRule(thisSys);
                    traceDacl.AddAccessRule(fullRule);

                    // Swapping under _eventsLock means Main is never waiting on the old handle
                    // while it is being closed.
                    lock (_eventsLock)
                    {
                        EventWaitHandle event1 = _events[(int)EventType.Disconnect];
                        // Unlike the manual-reset placeholder from the constructor, the new
                        // Disconnect event is auto-reset, so each TriggerDisconnect is consumed by
                        // one wait.
                        _events[(int)EventType.Disconnect] = new EventWaitHandle(false, EventResetMode.AutoReset, DISCONNECT_EVENT_NAME, out created, dacl);
                        event1.Close();

                        EventWaitHandle event2 = _cdmWaitBind;
                        // The replacement starts unsignalled even if AsyncBindVCD had already set
                        // the old handle.
                        _cdmWaitBind = new EventWaitHandle(false, EventResetMode.ManualReset, CDM_BIND_WAIT, out created, traceDacl);
                        event2.Close();
                    }
                }
                catch (IOException ex)
                {
                    t.Log("A Win32 error has occurred: {0}", ex.Message);
                }
                catch (UnauthorizedAccessException ex)
                {
                    t.Log("Unauthorized access to named event: {0}", ex.Message);
                }
                catch (WaitHandleCannotBeOpenedException ex)
                {
                    t.Log("Named event cannot be created: {0}", ex.Message);
                }
                catch (NotSupportedException ex)
                {
                    t.Log("Not supported: {0}", ex.Message);
                }
                catch (ArgumentOutOfRangeException ex)
                {
                    t.Log("Invalid event rights: {0}", ex.Message);
                }
                catch (ArgumentNullException ex)
                {
                    t.Log("Null reference: {0}", ex.Message);
                }
                catch (ArgumentException ex)
                {
                    t.Log("Invalid argument: {0}", ex.Message);
                }
            }

            t.Exit();
        }

        /// <summary>
        ///     Preform default behavior for a user initiated a disconnect.
        /// </summary>
        public void TriggerDisconnect()
        {
            // Opens the named disconnect event with Modify rights only and sets it; Main then sees
            // EventType.Disconnect and ends the session. If SetDisconnectEventForUser has not
            // created the event yet, OpenExisting throws and the exception is only logged.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                using (EventWaitHandle userEvent = EventWaitHandle.OpenExisting(IcaSession.DISCONNECT_EVENT_NAME, EventWaitHandleRights.Modify))
                {
                    userEvent.Set();
                }
            }
            catch (Exception e)
            {
                t.Except(e);
            }

            t.Exit();
        }

        #endregion

        #region Private Methods

        private bool SetThinwire(DisplayManager display)
        {
            // Sends the resolution, colour depth and client monitor layout on the Thinwire
            // channel, then switches the display to remote. The resolution and colour depth come
            // from the configuration that InitClientData stored. Both IOCTL failures are logged
            // and ignored, so false means the channel could not be opened or ConnectToRemote
            // failed.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool outcome = false;

            ConfigurationManager ConfigManager = Singleton<Obrotro.Portica.Configuration.ConfigurationManager>.Instance;

            ICA_SESSION_RES_INFO resInfo = new ICA_SESSION_RES_INFO();
            resInfo.reserved = 0;
            // For reliable reconnect in graphics, we should use the requested XRes/YRes
            // rather than the session XRes/YRes
            ConfigManager.GetNumberValue(ConfigClient.HorizontalResolution, ref resInfo.RequestedXRes);
            ConfigManager.GetNumberValue(ConfigClient.VerticalResolution, ref resInfo.RequestedYRes);
            ConfigManager.GetNumberValue(ConfigClient.MaxColorDepth, ref resInfo.RequestedBPP);
            // Session values start equal to the requested ones. Example: a 1920x1080 client at 24
            // bpp gives a 1920x1080 session, and the adjustment below raises it to 32 bpp.
            resInfo.SessionXRes = resInfo.RequestedXRes;
            resInfo.SessionYRes = resInfo.RequestedYRes;
            resInfo.SessionBPP = resInfo.RequestedBPP;

            // TW does not support color depths above 24, but we still want to allow
            // the WD to send 32+ bpp to the client
            if (resInfo.SessionBPP >= 24)
                resInfo.SessionBPP = 32;

            resInfo.Reason = 0; // no restrictions on screen size change

            // dont set the monitorCount here this should be done in winstation driver. 

            using (VirtualChannel vcThinwire = new VirtualChannel("CTXTW  ", null, ThinwireBufferSize))
            {
                if (!vcThinwire.Open(_connection))
                {
                    t.Log(FunctionTraceLevel.Normal, Resources.ThinWireChannel_OpenFailed);
                }
                else
                {
                    using (var resInfoBuff = UnmanagedBuffer.AllocCopy(resInfo, MethodBase.GetCurrentMethod()))
                    {
                        outcome = vcThinwire.DeviceIoControl(Ioctl.IOCTL.ICA_SET_SESSION_RESOLUTION_INFO, resInfoBuff, null);
                        if (outcome == false)                                           //CDE issues IOCTLs with incorrect structure. We will log this and keep going
                        {
                            t.Log(FunctionTraceLevel.Normal, "IOCTL ICA_SET_SESSION_RESOLUTION_INFO failed.");
                            outcome = true;
                            EventLog.ObrotroProvider.EventWriteErrorIcaSetSessionResolutionInfo("");
                        }
                    }

                    if (outcome)
                    {
                        // the headroom for the next structure uncovers a bug in the 3.0/3.8 VD (PPService?),
                        //  which was not accounting for the extra 4 bytes, and overwriting buffer.
                        // We should keep the 4 bytes just in case

                        uint headroom = (uint)4;

                        // The buffer is the layout size plus four bytes of headroom. A zero-length
                        // buffer skips the layout IOCTL without affecting the result.
                        using (UnmanagedBuffer newResLayoutBuff = new UnmanagedBuffer(_clientMonLayout.Size + headroom, MethodBase.GetCurrentMethod()))
                        {
                            _clientMonLayout.ToUnmanagedBuffer(newResLayoutBuff, headroom);
                            if (newResLayoutBuff.Length != 0)
                            {
                                outcome = vcThinwire.DeviceIoControl(Ioctl.IOCTL.ICA_SET_MONITOR_LAYOUT_INFO, newResLayoutBuff, null);
                                if (outcome == false)
                                {
                                    t.Log(FunctionTraceLevel.Normal, "IOCTL ICA_SET_MONITOR_LAYOUT_INFO failed.");
                                    outcome = true;
                                    EventLog.ObrotroProvider.EventWriteErrorIcaSetMonitorLayoutInfo("");
                                }
                            }
                        }
                    }
                }
            }

            if (outcome == true)
            {
                // Stress events bracket the display switch. Only a successful switch raises the
                // completion event and writes the event log entry.
                CDE.IcaStressEvent.SwitchDisplayToRemote(_SessionID);
                outcome = display.ConnectToRemote(GetClientId());
            }
            if (outcome == false)
            {
                EventLog.ObrotroProvider.EventWriteErrorCouldNotSwitchToRemoteDisplay("");
                t.Log(FunctionTraceLevel.Normal, "Unable to enable remote ICA display.");
            }
            else
            {
                CDE.IcaStressEvent.SwitchDisplayToRemoteComplete(_SessionID);
                EventLog.ObrotroProvider.EventWriteEventDisplaySwitchedToRemote(_SessionID);
            }
            t.Exit("Return:{0}", outcome);
            return outcome;
        }

        public ICA_CLIENT_ID GetClientId()
        {
            // Identifies the client by name, serial number and product ID for
            // DisplayManager.ConnectToRemote.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            ICA_CLIENT_ID clientInfo = new ICA_CLIENT_ID();

            clientInfo.Name = _clientConfig.ClientName;
            clientInfo.SerialNumber = _clientConfig.SerialNumber;
            clientInfo.ProductId = _clientConfig.ClientProductId;

            t.Exit();
            return clientInfo;
        }
        #endregion

        #region Run

        /// <summary>
        ///     Connection session thread loop to manage system events.
        /// </summary>
        private void Main()
        {
            // Queues the first read on the command channel, then loops until _shutdown, waiting at
            // most one second per pass so that flags set without an event are still noticed. The
            // exceptions listed below end the loop and are only logged.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                //Start the first read method via the overlapped I/O
                _vcCommand.QueueRead();

                //Wait for Command, SpecialAttention, or Shutdown events to be triggered before exiting.
                while (!_shutdown)
                {
                    int Signal = 0;
                    lock (_eventsLock)
                    {
                        WaitHandle[] testEvents = _events;
                        // The lock stays held during the wait, so the array cannot be swapped or
                        // shrunk underneath it. exitContext is true. The result is the EventType
                        // index of the signalled handle, or WaitTimeout.
                        Signal = WaitHandle.WaitAny(testEvents, new TimeSpan(0, 0, 1), true);
                    }

                    // A shutdown flagged during the wait ends the loop before any signalled event
                    // is handled.
                    if (_shutdown)
                    {
                        break;
                    }

                    if (WaitHandle.WaitTimeout != Signal)
                    {
                        switch ((EventType)Signal)
                        {
                            // Shutdown has already set _shutdown, so the loop ends after this
                            // case.
                            case EventType.Shutdown:
                                t.Log("Shutdown");
                                break;

                            // A local secure attention sequence ends the loop without raising
                            // ConnectionBroke.
                            case EventType.LocalSAS:
                                t.Log("Local SAS detected");

                                _shutdown = true;

                                break;

                            case EventType.Command:

                                // Handles the completed command-channel read; the channel was
                                // created with OnCommand as its handler.
                                _vcCommand.OnReadComplete();

                                break;

                            // Both timeouts ask SessionManager to disconnect the remote console
                            // user. The loop keeps running until that leads to a shutdown.
                            case EventType.ConnectionTimeOut:
                                t.Log(FunctionTraceLevel.Low, "Connection Timer has expired");
                                Singleton<SessionManager>.Instance.DisconnectRemoteConsoleUser();
                                break;

                            case EventType.IdleTimeOut:
                                t.Log(FunctionTraceLevel.Low, "Idle Timer has expired");
                                Singleton<SessionManager>.Instance.DisconnectRemoteConsoleUser();
                                break;
                            // Raises ConnectionBroke with Disconnect directly, because no
                            // BROKEN_CONNECTION packet from the stack is involved.
                            case EventType.Disconnect:
                                t.Log("User initiated disconnect");
                                _shutdown = true;
                                ConnectionBroke(new BrokenCnxnArgs(BROKENCLASS.Disconnect));
                                break;
                            // A keyboard or mouse plugged in during the session is redirected to
                            // the remote side.
                            case EventType.KeyboardAttached:
                                t.Log("Keyboard attached in the middle of an ICA session.");
                                Singleton<KVMControl>.Instance.SetKeyboardToRemote();
                                break;
                            case EventType.MouseAttached:
                                t.Log("Mouse attached in the middle of an ICA session.");
                                Singleton<KVMControl>.Instance.SetMouseToRemote();
                                break;
                            default:
                                t.Log(FunctionTraceLevel.Normal, "Invalid wait index:{0}", Signal);
                                break;
                        }
                    }
                }
            }
            catch (NotSupportedException e)
            {
                t.Except(e);
            }
            catch (ArgumentNullException e)
            {
                t.Except(e);
            }
            catch (ArgumentOutOfRangeException e)
            {
                t.Except(e);
            }
            catch (AbandonedMutexException e)
            {
                t.Except(e);
            }
            catch (InvalidOperationException e)
            {
                t.Except(e);
            }
            catch (ArgumentException e)
            {
                t.Except(e);
            }
            catch (ThreadAbortException e)
            //Thread was terminated unexpectedly or disconnect.. This is OK.
            {
                t.Except(e);
            }

            t.Exit("Session thread finished.");
        }
        #endregion

        #region Command IO

        /// <summary>
        /// The first byte of the packet selects the command. Returns false once _shutdown is set,
        /// whether by this packet or earlier. Most commands are dropped after shutdown, but
        /// NOTIFY_AAD_SSON is handled regardless.
        /// </summary>
        private bool OnCommand(UnmanagedBuffer data)
        {
            // Read before tracing so the trace can name the command.
            ICA_CHANNEL_COMMAND command = (ICA_CHANNEL_COMMAND)Marshal.ReadByte(data.Address);

            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Low, "Command:{0}", command.ToString());

            switch (command)
            {
                case ICA_CHANNEL_COMMAND.BROKEN_CONNECTION:
                    {
                        _shutdown = true;

                        // After DisableDriver the broken connection is expected, so no reason is
                        // parsed, no event is raised and no log entry is written; _shutdown is
                        // still set above.
                        if (!_disableDriverRequested)
                        {
                            // Trims the buffer length to the ICA_BROKEN_CONNECTION size before
                            // SetBrokenReason parses the reason.
                            data.Length = (uint)Marshal.SizeOf(typeof(ICA_BROKEN_CONNECTION));
                            SetBrokenReason(data);
                            EventLog.ObrotroProvider.EventWriteEventBrokenConnection(this.DomainAndUsername, _SessionID);
                        }
                        else
                        {
                            t.Log(FunctionTraceLevel.Normal, "Ignore stack BROKEN_CONNECTION command because the connection is already being cleaned up (e.g. disconnect)");
                        }
                    }
                    break;
                case ICA_CHANNEL_COMMAND.REDRAW_RECTANGLE:
                case ICA_CHANNEL_COMMAND.REDRAW_EXTENDED_RECTANGLE:
                    {
                        // Redraws are routed only while a display manager is registered;
                        // Initialize clears it on failure.
                        if (!_shutdown)
                        {
                            ICA_REDRAW_RECTANGLE rect = new ICA_REDRAW_RECTANGLE();
                            data.ToStructure(0, ref rect);
                            DisplayManager display = Singleton<SessionManager>.Instance.GetDisplayManager();
                            if (display != null)
                            {
                                display.RedrawExtendedRectangle(rect.Rect);
                            }
                        }
                        else
                        {
                            t.Log(FunctionTraceLevel.Normal, "REDRAW_RECTANGLE discarded due to shutdown");
                        }
                    }
                    break;
                case ICA_CHANNEL_COMMAND.DISPLAY_IOCTL:
                    {
                        if (!_shutdown)
                        {
                            ICA_DISPLAY_IOCTL header = new ICA_DISPLAY_IOCTL();
                            data.ToStructure(0, ref header);
                            DisplayManager display = Singleton<SessionManager>.Instance.GetDisplayManager();
                            if (display != null)
                            {
                                // The client-to-server display data follows the ICA_DISPLAY_IOCTL
                                // header in the same buffer, and its length comes from the header.
                                IntPtr C2SProtocolData = (IntPtr)data.Address + Marshal.SizeOf(typeof(ICA_DISPLAY_IOCTL));
                                display.FowardC2SProtocol(C2SProtocolData, header.cbDisplayIOCtlData);
                            }
                        }
                        else
                        {
                            t.Log(FunctionTraceLevel.Normal, "DISPLAY_IOCTL discarded due to shutdown");
                        }
                    }
                    break;
                case ICA_CHANNEL_COMMAND.CONNECTION_SUSPEND:
                    {
                        if (!_shutdown)
                        {
                            t.Log(FunctionTraceLevel.Detail, "Session Reliability Suspend message received, _SessionID={0}", _SessionID);
                            EventLog.ObrotroProvider.EventWriteEventSessionReliabilitySuspend(this.DomainAndUsername, _SessionID);
                            // Resume is reset before suspend is set, so during the switch the two
                            // events are not both signalled.
                            if (_connectionResume != null)
                                _connectionResume.Reset();
                            if (_connectionSuspend != null)
                                _connectionSuspend.Set();
                            Singleton<VCDManager>.Instance.NotifySuspended(_SessionID);
                        }
                        else
                        {
                            t.Log(FunctionTraceLevel.Normal, "CONNECTION_SUSPEND discarded due to shutdown");
                        }
                    }
                    break;
                case ICA_CHANNEL_COMMAND.CONNECTION_RESUME:
                    {
                        if (!_shutdown)
                        {
                            t.Log(FunctionTraceLevel.Detail, "Session Reliability Resume message received, _SessionID={0}", _SessionID);
                            EventLog.ObrotroProvider.EventWriteEventSessionReliabilityResume(this.DomainAndUsername, _SessionID);
                            // Client data is read again on resume. If the client now reports
                            // encryption level 0 while the stored session level is non-zero, the
                            // session is shut down and the break leaves the switch, skipping the
                            // rest of this case.
                            _clientConfig = new PICADDAPI_CONFIG();
                            if (_stack.GetClientData(ref _clientConfig))
                            {
                                // When a session is auth, we should not allow session reliability
                                // to resume if the original connection does not have encryption enabled
                                if (_clientConfig.ClientEncryptionLevel == 0)
                                {
                                    using (PicaSessionParametersAccessors picaSettings = new PicaSessionParametersAccessors(LockSetting.Forced, CacheSetting.Bypass))
                                    {
                                        if (picaSettings.EncryptionLevel != 0)
                                        {
                                            t.Log(FunctionTraceLevel.Normal, "CONNECTION_RESUME failed as we are no longer using an encrypted connection!!");
                                            _shutdown = true;
                                            // This break exits the switch statement, so the
                                            // reliability events, HDX status and VCD notifications
                                            // below are not updated.
                                            break;
                                        }
                                    }
                                }
                                int clientEncryptLevel = (int)_clientConfig.ClientEncryptionLevel;
                                PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "EncryptionLevel", clientEncryptLevel);
                            }
                            // Suspend is reset before resume is set, mirroring the suspend case.
                            if (_connectionSuspend != null)
                                _connectionSuspend.Reset();
                            if (_connectionResume != null)
                                _connectionResume.Set();

                            ICA_NOTIFY_HDXDIRECT_VERSION hDirectVersion = new ICA_NOTIFY_HDXDIRECT_VERSION();
                            // The same packet buffer is read again as an HDX Direct version
                            // notice.
                            data.ToStructure(0, ref hDirectVersion);

                            string Username = "";

                            if (!Wtsapi32.WTSQuerySessionUsername(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, _SessionID, out Username))
                            {
                                int errorCode = Marshal.GetLastWin32Error();
                                t.Log(FunctionTraceLevel.Normal, "WTSQuerySessionUsername failed with last error: {0}", errorCode);
                            }
                            // Refreshes the TLS and transport feature flags without the rendezvous
                            // check.
                            reportTLSTrasnportInfo(_SessionID, false);

                            // HDX Connection Succeeded. Some error handling required here.
                            if (hDirectVersion.HdxDirectVersion == (int)ICA_HDX_DIRECT_VERSION.Hdx_Direct_Version1 ||
                                hDirectVersion.HdxDirectVersion == (int)ICA_HDX_DIRECT_VERSION.Hdx_Direct_Version2)
                            {
                                // Version 1 is recorded as an internal connection and version 2 as
                                // external. Any other version leaves HDXDirectStatus and
                                // RendezvousStatus unchanged.
                                string hdxDirectStatus = "";

                                if (hDirectVersion.HdxDirectVersion == (int)ICA_HDX_DIRECT_VERSION.Hdx_Direct_Version1)
                                {
                                    hdxDirectStatus = "Connected-Internal";
                                    t.Log(FunctionTraceLevel.Normal, "HDX DIRECT VERSION v1 connected");
                                    HDXDirectEventLogs.ObrotroProvider.EventWriteHDXDirectInternalConnected(Username);

                                    try //UsageTracking needs to be wrapped.
                                    {
                                        Obrotro.Portica.Interop.CtxFuf.CtxFufSetFeatureUsageFlag(_SessionID, (uint)CtxFuf._CTX_FEATURE_USAGE_FLAG.CTX_DTCR_HDX_DIRECT);
                                    }
                                    catch (Exception exception)
                                    {
                                        t.Except(exception);
                                    }

                                }
                                else if (hDirectVersion.HdxDirectVersion == (int)ICA_HDX_DIRECT_VERSION.Hdx_Direct_Version2)
                                {
                                    hdxDirectStatus = "Connected-External";
                                    t.Log(FunctionTraceLevel.Normal, "HDX DIRECT VERSION v2 connected");
                                    //report to broker agent - hdxDirectStatus
                                    HDXDirectEventLogs.ObrotroProvider.EventWriteHDXDirectExternalConnected(Username);

                                    try //UsageTracking needs to be wrapped.
                                    {
                                        Obrotro.Portica.Interop.CtxFuf.CtxFufSetFeatureUsageFlag(_SessionID, (uint)CtxFuf._CTX_FEATURE_USAGE_FLAG.CTX_DTCR_HIGHDEF);
                                    }
                                    catch (Exception exception)
                                    {
                                        t.Except(exception);
                                    }

                                }

                                // Status is written machine-wide and then copied to this session's
                                // settings, and RendezvousStatus is reset to N/A.
                                PicaSessionParametersAccessors tempSetting = new PicaSessionParametersAccessors(LockSetting.Forced, CacheSetting.Bypass);
                                PolicyWriter.SetSetting(tempSetting, "HDXDirectStatus", hdxDirectStatus);
                                PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "HDXDirectStatus", tempSetting.HDXDirectStatus);

                                string rendezvousStatus = "N/A";
                                PolicyWriter.SetSetting(tempSetting, "RendezvousStatus", rendezvousStatus);
                                PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "RendezvousStatus", tempSetting.RendezvousStatus);
                            }

                            // Initialize all the broker agent here if required
                            Singleton<VCDManager>.Instance.NotifyResumed(_SessionID);

                            Singleton<StackManager>.Instance.KillDummyThread();
                        }
                        else
                        {
                            t.Log(FunctionTraceLevel.Normal, "CONNECTION_RESUME discarded due to shutdown");
                        }
                    }
                    break;
                case ICA_CHANNEL_COMMAND.NOTIFY_AAD_SSON:
                    {
                        // Starts an AAD nonce request for the correlation ID the stack supplied;
                        // the result goes back to the stack through ICA_STACK_AAD_SSON_INFO.
                        ICA_NOTIFY_AAD_SSON request = new ICA_NOTIFY_AAD_SSON();
                        data.ToStructure(0, ref request);
                        Guid correlationId = request.CorrelationId;
                        t.Log(FunctionTraceLevel.Normal, "ICA_CHANNEL_COMMAND.NOTIFY_AAD_SSON with CorrelationId: {0}", correlationId);
                        ProcessAADNonceRequest(correlationId);
                    }
                    break;
                default:
                    break;
            }

            t.Exit();
            return (!_shutdown);
        }
        #endregion

        #region Utilities
        private string DomainAndUsername
        {
            get
            {
                FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                StringBuilder Domain = new StringBuilder();

                //Retrieve the currently logon username
                string psUserName = string.Empty;
                string psDomainName = string.Empty;
                int errorCode = 0;

                // Does not throw on failure, so broken-connection handling is not interrupted.
                if (!Wtsapi32.WTSQuerySessionUsername(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, _SessionID, out psUserName))
                {
                    errorCode = Marshal.GetLastWin32Error();
                    trace.Log(FunctionTraceLevel.Normal, "WTSQuerySessionUsername failed with last error: {0}", errorCode);
                    psUserName = "??unknown??";
                    //Continue with function since if this error is safely ignore. If we can't query the username,
                    //we need to continue with the broken connection.
                }

                if (!Wtsapi32.WTSQuerySessionDomain(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, _SessionID, out psDomainName))
                {
                    errorCode = Marshal.GetLastWin32Error();
                    trace.Log(FunctionTraceLevel.Normal, "WTSQuerySessionDomain failed with last error: {0}", errorCode);
                    psDomainName = "??unknown??";
                    //Continue with function since if this error is safely ignore. If we can't query the domain,
                    //we need to continue with the broken connection.
                }
                trace.Log(FunctionTraceLevel.Detail, "Retrieved from WTS API Username: {0} Domain: {1}", psUserName, psDomainName);

                Domain.Append(psDomainName);
                Domain.Append(@"\");
                Domain.Append(psUserName);

                trace.Exit();

                return Domain.ToString();
            }
        }

        private void SetBrokenReason(UnmanagedBuffer data)
        {
            // Marks the ICA session as no longer running in HotCache, reads the reason, writes an
            // event log entry for unexpected or unknown reasons, and raises ConnectionBroke if
            // anyone is subscribed.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // HotCache is updated before handlers run, so they already see the session as stopped.
            Singleton<HotCache>.Instance.SetIsIcaSessionRunning(false);
            Singleton<HotCache>.Instance.IsSmartCard = false;

            CDE.IcaStressEvent.IcaDisconnect(UInt32.MaxValue);

            ICA_BROKEN_CONNECTION cx = new ICA_BROKEN_CONNECTION();
            data.ToStructure(0, ref cx);
            _brokenReason = cx.Reason;

            t.Log(FunctionTraceLevel.Detail, "BrokenReason is {0}", _brokenReason);

            // Expected reasons such as a logoff or disconnect get no stress event or event log
            // entry.
            if (_brokenReason == BROKENCLASS.Unexpected || _brokenReason == BROKENCLASS.Unknown)
            {
                CDE.IcaStressEvent.BrokenConnection(UInt32.MaxValue);
                EventLog.ObrotroProvider.EventWriteEventIcaConnectionBroken("");
            }

            if (ConnectionBroke != null)
            {
                ConnectionBroke(new BrokenCnxnArgs(_brokenReason));
            }

            t.Exit();
        }

        protected override void SafeDisposeObj(bool disposing)
        {
            // Stops the session thread before closing any handle it waits on. The event handles
            // are released only when disposing is true. Credentials, timer, printers, channel
            // binding, command channel, stack and connection are released even when it is false.
            // The stack is disposed before the connection it was attached to.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Dispose of managed objects
            if (disposing)
            {
                Shutdown();
                // Closes every handle still in the array, including the command channel's event;
                // after SetPendingShutdown the device events are already gone from it.
                foreach (EventWaitHandle e in _events)
                {
                    e.Close();
                }
                _events = null;
                if (_cdmWaitBind != null)
                {
                    _cdmWaitBind.Close();
                    _cdmWaitBind = null;
                }
            }
            // Credentials handed out through TakeOwnershipOfCredentials are null here and are not
            // touched.
            if (_credentials != null)
            {
                _credentials.Dispose();
                _credentials = null;
            }

            // The active flag is cleared before the timer stops, so a tick that starts afterwards
            // does nothing.
            if (_sessionTimer != null)
            {
                _sessionTimerActive = false;
                _sessionTimer.Stop();
                _sessionTimer.Close();
                _sessionTimer = null;
            }


            t.Log(FunctionTraceLevel.Low, "Disconnect printers for session:{0}", _SessionID);
            // Printers are disconnected for the session before its channels are unbound.
            CtxPrn.DisconnectSession((int)_SessionID);

            // Unbinds only if NotifyNewSession bound channels.
            if (_Bound)
            {
                t.Log("Unbinding virtual channels for session {0}", _SessionID);
                Singleton<VCDManager>.Instance.Unbind(_SessionID);
                _Bound = false;
            }

            if (_vcCommand != null)
            {
                _vcCommand.Dispose();
                _vcCommand = null;
            }
            if (_stack != null)
            {
                // Graphics are disabled only if Initialize reached the display switch.
                if (_enabledGraphics)
                {
                    _stack.DisableGraphics();
                }
                _stack.Dispose();
                _stack = null;
            }
            if (_connection != null)
            {
                _connection.Dispose();
                _connection = null;
            }

            if (_aADNonceRequestWorkerStopEvent != null)
            {
                _aADNonceRequestWorkerStopEvent.Close();
                _aADNonceRequestWorkerStopEvent = null;
            }

            t.Exit();
        }
        /// <summary>
        ///     Utility method for determining if CGP protocol layer is used
        /// </summary>
        /// <returns></returns>
        public bool IsCgpUsed()
        {
            // Queries the stack's ICA wrapper bits into a 4-byte buffer and reports whether
            // ICA_WRAPPER_CGP (0x01) is set; e.g. 0x01 or 0x03 gives true, 0x00 or 0x02 false. A
            // failed query or a missing stack leaves result at 0, which gives false.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            uint result = 0;
            bool isUsed = false;

            if (_stack != null)
            {
                UInt32 neededSize = 0;

                using (UnmanagedBuffer buf = new UnmanagedBuffer(4, MethodBase.GetCurrentMethod()))
                {
                    if (_stack.DeviceIoControl(Ioctl.IOCTL.ICA_STACK_QUERY_ICA_WRAPPERS, null, buf, out neededSize) == 0)
                    {
                        result = (uint)Marshal.ReadInt32(buf.Address);
                        t.Log(" Queried the ica wrappers value: {0}", result);
                    }
                    else
                    {
                        t.Log("Failed to query ica wrappers, {0}", Marshal.GetLastWin32Error());
                    }
                }
            }

            // Only bit 0x01 is tested; other wrapper bits do not matter.
            if ((result & ICA_WRAPPER_CGP) == ICA_WRAPPER_CGP)
            {
                // is used
                isUsed = true;
            }
            else
            {
                // not used
                isUsed = false;
            }

            t.Log("returning {0}", isUsed);

            return isUsed;
        }

        /// <summary>
        ///UTILITY - Checks whether the client is actually a loopback on the server
        /// </summary>
        private bool IsClientSameAsServer()
        {
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool returnValue = false;
            // Retrieve ConnectedViaIpAddress if available
            IPAddress connectedViaIpAddress = _clientConfig.ClientSockAddress.IPAddress;
            IPAddress localIpAddress = _RemoteIPAddr;
            if (localIpAddress != null)
            {
                t.Log(FunctionTraceLevel.Lowest, "Client IP Address {0}", connectedViaIpAddress.ToString());
                t.Log(FunctionTraceLevel.Lowest, "Remote IP Address {0}", localIpAddress.ToString());

                // If client IP address and remote IP address are local
                if (IsAddressLocal(connectedViaIpAddress) && IsAddressLocal(localIpAddress))
                {
                    String hostname = System.Net.Dns.GetHostName();
                    String clientname = _clientConfig.ClientName;
                    t.Log(FunctionTraceLevel.Lowest, "Hostname {0} Clientname {1}", hostname, clientname);
                    // If server name and client name are the same
                    if (String.Compare(clientname, hostname, true) == 0)
                    {
                        t.Log(FunctionTraceLevel.Lowest, "Client and TD IP addresses are local. HostName == ClientName.");
                        returnValue = true;
                    }
                    // or the local IP address is not a loopback
                    else if ((connectedViaIpAddress == null || IPAddress.IsLoopback(connectedViaIpAddress) == false) &&
                        (localIpAddress == null || IPAddress.IsLoopback(localIpAddress) == false))
                    {
                        t.Log(FunctionTraceLevel.Lowest, "Client and TD IP Addresses are local and non-loopback");
                        returnValue = true;
                    }
                }
                else
                {
                    t.Log(FunctionTraceLevel.Lowest, "Address not local");
                }
            }

            t.Exit("returnValue={0}", returnValue);

            return returnValue;
        }

        /// <summary>
        ///here we check if the address that is being asked is local. It is a bit more involved - we compare the local IPs with the hostname given 
        /// and see if the times match. If so, the address is local and can be assumed as such. If not, we know there's a remote connection.
        /// </summary>
        private bool IsAddressLocal(IPAddress Address)
        {
            // A null address counts as local, and so does any loopback address. Other addresses
            // are local only if they equal one of the addresses DNS resolves for this host's name.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool returnValue = false;
            if (Address == null)
            {
                t.Log(FunctionTraceLevel.Lowest, "Address is null");
                returnValue = true; // Prior behavior in this case.
            }
            else if (IPAddress.IsLoopback(Address))
            {
                t.Log(FunctionTraceLevel.Lowest, "Address {0} is a loopback address", Address.ToString());
                returnValue = true; // is a loopback address => is local
            }
            else
            {
                String hostname = System.Net.Dns.GetHostName();
                t.Log(FunctionTraceLevel.Verbose, "Hostname {0}  Address to compare {1}", hostname, Address.ToString());

                // Stops at the first matching host address.
                foreach (IPAddress IP in System.Net.Dns.GetHostAddresses(hostname))
                {
                    t.Log(FunctionTraceLevel.Verbose, "Host IPAddress {0}", IP.ToString());
                    if (IP.Equals(Address))
                    {
                        t.Log(FunctionTraceLevel.Lowest, "Address {0} matches Host IPAddress {1}", Address.ToString(), IP.ToString());
                        returnValue = true;
                        break;
                    }
                }
            }

            t.Exit("returnValue={0}", returnValue);
            return returnValue;
        }

        /// <summary>
        ///     Sends the configured keep alive settings to the stack.
        /// </summary>
        private bool SetKeepAliveTimer()
        {
            // Sends keep-alive settings to the stack when the policy enables them. Both branches
            // return true, and an IOCTL failure is logged and ignored, so this step does not fail
            // Initialize unless something throws.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool outcome = false;
            KEEP_ALIVE_INFO KeepAliveDelay = new KEEP_ALIVE_INFO();

            ConfigurationManager ConfigManager = Singleton<Obrotro.Portica.Configuration.ConfigurationManager>.Instance;

            // to keep configurations consistent with those configured in CDM, change the cache setting from NoCache to ForceCache
            IcaMiscellaneaAccessors keepAliveParams = new IcaMiscellaneaAccessors(LockSetting.Forced, CacheSetting.Bypass);

            // The policy value is used as a switch: any value greater than 0 enables keep-alives.
            if ((int)keepAliveParams.SendICAKeepAlives > 0)
            {
                WinstationAccessors settings = new WinstationAccessors(LockSetting.Forced, CacheSetting.Bypass);
                KeepAliveDelay.KeepAliveDelay = (uint)keepAliveParams.ICAKeepAliveTimeout;
                KeepAliveDelay.ForcePing = (uint)settings.WsConfigKeepAliveForcePing;
                // The policy timeout is in seconds and the stack expects milliseconds; e.g. 60
                // becomes 60000.
                KeepAliveDelay.KeepAliveDelay *= 1000;
                KeepAliveDelay.WritePingTimeToReg = 0;
                KeepAliveDelay.LastTick = 0;

                t.Log(FunctionTraceLevel.Verbose, "Sending keep alive settings. KeepAliveDelay = {0}, ForcePing = {1}", KeepAliveDelay.KeepAliveDelay, KeepAliveDelay.ForcePing);

                using (UnmanagedBuffer inBuf = UnmanagedBuffer.AllocCopy(KeepAliveDelay, MethodBase.GetCurrentMethod()))
                {
                    outcome = _stack.DeviceIoControl(Ioctl.IOCTL.ICA_STACK_SEND_KEEPALIVE_PDU, inBuf, null);

                    if (outcome == false)                          // getting a consistent error code. possibly due to a failure with the comparison to NSAP?
                    {
                        t.Log(FunctionTraceLevel.Normal, "ICA_STACK_SEND_KEEPALIVE_PDU failed.");
                        outcome = true;
                        EventLog.ObrotroProvider.EventWriteErrorIcaStackSendKeepalivePdu("");
                    }
                }
            }
            else
            {
                outcome = true;
            }

            t.Exit("returnValue={0}", outcome);
            return outcome;
        }

        /// <summary>
        ///     Sets the reason that the Winstation driver provided when tearing down
        /// </summary>
        /// <param name="reason">reason the driver provided</param>
        /// <returns>successful operation flag</returns>
        public bool SetTerminationReason(EXTENDED_TERMINATE_REASONS reason)
        {
            // The reason is narrowed to one byte for ICA_EXTENDED_TERMINATE_REASON, and the IOCTL
            // result is returned as is.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Lowest, "Reason:{0}", reason);
            bool outcome = false;
            ICA_EXTENDED_TERMINATE_REASON exTerminateReason = new ICA_EXTENDED_TERMINATE_REASON();
            // The explicit byte cast keeps only the low eight bits of the enum value.
            exTerminateReason.reason = (byte)reason;
            using (var reasonBuf = UnmanagedBuffer.AllocCopy(exTerminateReason, MethodBase.GetCurrentMethod()))
            {
                outcome = _stack.DeviceIoControl(Ioctl.IOCTL.ICA_SET_EXTENDED_TERMINATE_REASON, reasonBuf, null);
            }
            t.Exit("returnValue={0}", outcome);
            return outcome;
        }

        public void SetPendingShutdown()
        {
            // Signals Main's Shutdown event, closes the keyboard and mouse handles, and shrinks
            // _events to the slots before KeyboardAttached so that WaitAny no longer sees the
            // closed handles. Because it takes _eventsLock, it can wait up to about a second for
            // Main's current wait to end.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            lock (_eventsLock)
            {
                if (this._events != null)
                {
                    if (_events[(int)EventType.Shutdown] != null)           //disposed event can be null when we dispose in the middle of a shutdown
                        _events[(int)EventType.Shutdown].Set();
                    // The device handles are closed before the resize drops them, while they are
                    // still reachable through the array.
                    _events[(int)EventType.MouseAttached].Close();
                    _events[(int)EventType.KeyboardAttached].Close();
                    // Array.Resize assigns a new six-element array to _events; Main reads the
                    // field again on each pass.
                    Array.Resize(ref _events, (int)EventType.KeyboardAttached);
                }
            }


            t.Exit();
        }

        /// <summary>
        ///     Sets the session Id that exists on this device and binds its virtual channels
        /// </summary>
        /// <param name="SessionId">the session Id on this device</param>
        public void NotifyNewSession(uint SessionId)
        {
            // Records the session ID, queues channel binding once per instance, sends the session
            // ID to the stack again (which also recreates the reliability events under the new
            // ID), and updates HotCache. Binding is asynchronous, so _Bound turns true before
            // binding finishes.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            t.Log("Binding virtual channels for session:{0} Bound:{1}", SessionId, _Bound);

            _SessionID = SessionId;

            if (!_Bound)
            {
                /* pica may not always have a client if the client fails to launch, during those cases the
                we need to not bind the _VCD or we will cause loops*/
                _Bound = VcBind(_SessionID);

                if (!_Bound)
                {
                    t.Log("Error binding virtual channels for session {0}", _SessionID);
                }
            }
            // Runs even when binding was skipped, so the stack always receives the latest session
            // ID.
            if (!SetSessionID())
            {
                t.Log("SetSessionID failed", _SessionID);
            }
            Singleton<HotCache>.Instance.SessionId = (int)SessionId;

            t.Exit();
        }

        public bool EnableMultiStream(ref MSI_RESULTANT_INFO msiResultant)
        {
            // Sends the session's MultiStream policy as 1 or 0. On success the resultant info is
            // copied back into msiResultant; on failure msiResultant keeps the value passed in.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool outcome = false;
            bool multiStreamEnabled = false;

            t.Log("EnableMultiStream User SessionID = {0}", _SessionID);

            IcaMiscellaneaAccessors iAccessors = new IcaMiscellaneaAccessors((int)_SessionID);
            multiStreamEnabled = iAccessors.MultiStream;
            t.Log("IcaPoliciesAccessors User MultiStream Enabled = {0}", multiStreamEnabled);

            uint multiStreamEnabledValue = 0;

            if (multiStreamEnabled == true)
            {
                multiStreamEnabledValue = 1;
            }
            t.Log("ICA_STACK_MSI_USER_POLICY_ENABLE Enabled = {0}", multiStreamEnabledValue);
            using (var inBuff = UnmanagedBuffer.AllocCopy(multiStreamEnabledValue, MethodBase.GetCurrentMethod()))
            using (var outBuff = UnmanagedBuffer.AllocCopy(msiResultant, MethodBase.GetCurrentMethod()))
            {
                // This IOCTL goes through the connection rather than the stack.
                outcome = _connection.DeviceIoControl(Ioctl.IOCTL.ICA_STACK_MSI_USER_POLICY_ENABLE, inBuff, outBuff);
                if (outcome)
                {
                    outBuff.ToStructure(0, ref msiResultant);
                }
            }

            t.Exit();

            return outcome;
        }
        public bool QueryMultiStreamCapabilities(ref CAP_MULTI_STREAM_ICA capMsi)
        {
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Delegates to StackManager with this session's stack.
            bool result = StackManager.QueryMultiStreamCapabilities(_stack, ref capMsi);
            t.Exit("Result: {0}", result);
            return result;
        }

        /// <use>
        ///     Portica uses to determine if CDM is diabled using policy, and if it needs to disable virtual channel CTXCDM.
        ///     Otherwise WinStation fails binding this virtual channel. Changes in Stack expect Portica to unbind CTXCDM VC if
        ///     cdm is disabled through policy.
        /// </use>
        private void DisableCdmVirtualChannel()
        {
            // Unbinds the CTXCDM channel through the connection so the session can bind without
            // it. Failures and exceptions are only logged.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // prepare the buffer for Ioctl call
            try
            {

                VCNAME vcnameCdm;
                // Channel names are seven characters, so "CTXCDM" carries a trailing space, as
                // "CTXTW  " does.
                vcnameCdm.VcName = "CTXCDM ";

                using (var outBuff = UnmanagedBuffer.AllocCopy(vcnameCdm, MethodBase.GetCurrentMethod()))
                {
                    if (!_connection.DeviceIoControl(Ioctl.IOCTL.ICA_UNBIND_VIRTUAL_CHANNEL, outBuff, null))
                    {
                        t.Log("DisableCdmVirtualChannel : Failed to send IOCTL_ICA_UNBIND_VIRTUAL_CHANNEL. Status:{0:x}", FunctionTraceLevel.Normal, Marshal.GetLastWin32Error());
                    }
                }
            }
            catch (Exception e)
            {
                t.Except(e);
            }
            t.Exit();
        }
        /// <summary>
        /// Sets Driver state to ready to disconnect.
        /// May respond by broken connection event.
        /// </summary>
        /// <returns></returns>
        public bool DisableDriver()
        {
            // Returns false when there is no stack; otherwise it returns the IOCTL result.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool result = false;
            // The flag is set before the IOCTL so that a BROKEN_CONNECTION the stack sends in
            // reply is ignored by OnCommand.
            _disableDriverRequested = true;

            if (_stack != null)
            {
                result = _stack.DeviceIoControl(Ioctl.IOCTL.ICA_STACK_DISABLE_DRIVER, null, null);
            }

            t.Exit();
            return result;
        }
        private bool ShimGetNumberValue(string name, ref uint value)
        {
            // Supplies some Thinwire values from group policy instead of configuration. It returns
            // true and writes value for the names handled below, and returns false for all others,
            // in which case InitializeThinwire asks the configuration manager.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            WDSettingsAccessors wdAccessors = new WDSettingsAccessors(LockSetting.Forced, CacheSetting.Bypass);
            GraphicsAccessors gAccessors = new GraphicsAccessors(LockSetting.Forced, CacheSetting.Bypass);

            if (name.Equals(THIN16_ICATHINWIREFLAGS))
            {
                bool AllowQueueandToss = true;
                bool AllowImageCaching = true;
                bool DisplayDegradePolicy = true;
                bool DisplayDegradeNotifyUser = true;

                // Bits: 1 queue-and-toss, 2 image caching, 32 degrade policy Terminate, 64 notify
                // user. All four on gives 99, the table default; Continue with the other three on
                // gives 67.
                uint settingValue = 0;

                AllowQueueandToss = gAccessors.AllowQueueandToss;
                if (AllowQueueandToss)
                {
                    settingValue += 1;
                }

                AllowImageCaching = gAccessors.AllowImageCaching;
                if (AllowImageCaching)
                {
                    settingValue += 2;
                }


                // Any other enum value keeps the initial true, so it counts as Terminate.
                if (gAccessors.DisplayDegradePolicy == EnumDisplayDegrade.Continue)
                {
                    DisplayDegradePolicy = false;
                }
                else if (gAccessors.DisplayDegradePolicy == EnumDisplayDegrade.Terminate)
                {
                    DisplayDegradePolicy = true;
                }
                else
                {
                    t.Log("DisplayDegradePolicy: invalid enum detected.");
                }
                if (DisplayDegradePolicy)
                {
                    settingValue += 32;
                }
                DisplayDegradeNotifyUser = gAccessors.DisplayDegradeNotifyUser;
                if (DisplayDegradeNotifyUser)
                {
                    settingValue += 64;
                }

                value = settingValue;
                t.Log("AllowQueueandToss = {0}", AllowQueueandToss);
                t.Log("AllowImageCaching = {0}", AllowImageCaching);
                t.Log("DisplayDegradePolicy = {0}", DisplayDegradePolicy);
                t.Log("DisplayDegradeNotifyUser = {0}", DisplayDegradeNotifyUser);
                return true;
            }
            else if (name.Equals(THIN16_MAXLVBMEM))
            {
                // The policy value is in kilobytes; e.g. 8000 becomes 8192000 bytes, the table
                // default.
                value = (uint)(gAccessors.MaxDisplayMemory * 1024);
                return true;
            }
            else if (name.Equals(THIN16_MAXLARGELVBMEM_SIZE))
            {
                value = (uint)wdAccessors.MaxLargeLVBMemSize;
                return true;
            }
            else if (name.Equals(THIN16_MAXLARGELVBMEM_NUM))
            {
                value = (uint)wdAccessors.MaxLargeLVBMemNum;
                return true;
            }
            else if (name.Equals(THIN16_MAX_FRAMES_PER_SECOND))
            {
                value = (uint)wdAccessors.MaxLargeLVBMemNum;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Notify the broker agent and retrieve whether this is a published app
        /// </summary>
        private INITIAL_PROGRAM_TYPE RetrieveIsPublishedApp(in bool bAcrConnection)
        {
            // Hashes the client's launch reference and the stack's logon ticket, using empty
            // arrays when either is absent. It then asks the broker whether the name parsed from
            // the initial program is an application. Returns UNKNOWN when the initial program is
            // empty or yields no name, which makes InitClientData fail. A hashing error is logged,
            // and the request goes ahead with whatever hashes were set.
            INITIAL_PROGRAM_TYPE result = INITIAL_PROGRAM_TYPE.INITIAL_PROGRAM_TYPE_UNKNOWN;
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            string initialProgram = ClientConfig.InitialProgram;

            // prepare argument for  BrokerAgentIsPublishedApp
            AppLaunchRefInfo appRefInfo = new AppLaunchRefInfo();
            try
            {
                if (_clientConfig.LaunchRef != null)
                {
                    t.Log(FunctionTraceLevel.Lowest, "Calling CalculateCredentialSecurityHash for launchRef");
                    // Only hashes are passed to the broker, not the launch reference itself.
                    appRefInfo.LaunchRefHash = WinBaseFsm.CalculateCredentialSecurityHash(_clientConfig.LaunchRef);
                }
                else
                {
                    appRefInfo.LaunchRefHash = new byte[0];
                }

                //Login Ticket passed from VDAPlugin is not encrypted. ClientCredentials retrieved in this method called from CredentialVerification
                ClientCredentials tempCredentials;
                if (_stack.GetCredentials(out tempCredentials, _clientConfig))
                {
                    if (tempCredentials != null && string.IsNullOrEmpty(tempCredentials.Ticket) == false)
                        t.Log(FunctionTraceLevel.Lowest, "LogonTicket retrieved from stack");
                }
                else
                {
                    t.Log(FunctionTraceLevel.Lowest, "Failed reterive cred from stack");
                }
                if (tempCredentials.Ticket != null)
                {
                    t.Log(FunctionTraceLevel.Lowest, "Calling CalculateCredentialSecurityHash for ticket");
                    appRefInfo.TicketHash = WinBaseFsm.CalculateCredentialSecurityHash(tempCredentials.Ticket);
                }
                else
                {
                    appRefInfo.TicketHash = new byte[0];
                }
            }
            catch (Exception e)
            {
                t.Except(e);
            }

            if (!String.IsNullOrEmpty(initialProgram))
            {
                // The broker call is made only when a name could be parsed; bAcrConnection tells
                // it whether this is a reconnection.
                appRefInfo.BrowserName = ParsePublishedName(initialProgram);
                if (!String.IsNullOrEmpty(appRefInfo.BrowserName))
                {
                    // we are going to notify broker agent about this, and it is safe to call this again if needed
                    result = Singleton<BrokerAgentFacade>.Instance.BrokerAgentIsPublishedApp(appRefInfo, bAcrConnection);
                }
                else
                {
                    t.Log(FunctionTraceLevel.Normal, "PublishedName could not be retrieved from Initial Program: {0}", ClientConfig.InitialProgram);
                }
            }

            t.Log(FunctionTraceLevel.Lowest, "IsPublishedApp: {0}", result);
            t.Exit();
            return result;
        }

        /// <summary>
        /// Retrieve protocol status
        /// </summary>
        public bool RetrieveConnectionStatus(ref PROTOCOLSTATUS protocolStatus)
        {
            // A missing stack or a non-zero IOCTL code throws inside the try, so both are logged
            // and return false. Returns true only when the status struct is copied out.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            UInt32 rc = 0;
            UInt32 returnedSize = 0;
            bool succeeded = false;

            try
            {
                if (_stack == null)
                {
                    throw new PorticaException("Stack is not inistialised.");
                }

                using (UnmanagedBuffer buf = UnmanagedBuffer.Alloc(protocolStatus, MethodBase.GetCurrentMethod()))
                {
                    rc = _stack.DeviceIoControl(Ioctl.IOCTL.ICA_STACK_QUERY_STATUS, null, buf, out returnedSize);

                    // Any non-zero code counts as failure.
                    if (rc > 0)
                    {
                        throw new PorticaException(string.Format("Ioctl (ICA_STACK_QUERY_STATUS) failed - error code: {0}", rc));
                    }

                    succeeded = buf.ToStructure(0, ref protocolStatus);
                }
            }
            catch (Exception e)
            {
                t.Except(e);
            }

            t.Exit();
            return succeeded;
        }

        /// <summary>
        /// Retrieve Stack state data
        /// </summary>
        public bool RetrieveStackNetworkConfig(ref NETWORKCONFIG2W networkConfig)
        {
            // The stack returns a sequence of records, each an ICA_STACK_STATE_HEADER followed by
            // DataLength bytes. The loop stops at the first SD_NETWORK record, which must be
            // exactly the size of NETWORKCONFIG2W. A length that overruns the returned size
            // throws, and the exception is logged with a false result. With no network record the
            // result is false.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            UInt32 rc = 0;
            UInt32 returnedSize = 0;
            bool succeeded = false;

            try
            {
                if (_stack == null)
                {
                    throw new PorticaException("Stack is not inistialised.");
                }

                using (UnmanagedBuffer buf = new UnmanagedBuffer(1024, MethodBase.GetCurrentMethod()))
                {
                    rc = _stack.DeviceIoControl(Ioctl.IOCTL.ICA_STACK_QUERY_STATE, null, buf, out returnedSize);

                    if (rc > 0)
                    {
                        throw new PorticaException(string.Format("Ioctl (ICA_STACK_QUERY_STATE) failed - error code: {0}", rc));
                    }

                    // Read each structure SdClass from buffer
                    // For each structure, we will move ptr to next structure, buf cannot be
                    // used as its size, not the originl buffer pointer expected by IOCTL
                    IntPtr ptr = buf.Address;

                    // Example with header size H: if 2H+60 bytes come back and the first record
                    // holds 20 bytes, the pointer moves H then 20, leaving H+40 for the next
                    // header and its 40-byte record. Fewer than H bytes left ends the walk.
                    while (returnedSize >= (UInt32)Marshal.SizeOf(typeof(ICA_STACK_STATE_HEADER)))
                    {
                        ICA_STACK_STATE_HEADER header = (ICA_STACK_STATE_HEADER)Marshal.PtrToStructure(ptr, typeof(ICA_STACK_STATE_HEADER));
                        ptr = IntPtr.Add(ptr, Marshal.SizeOf(typeof(ICA_STACK_STATE_HEADER)));
                        returnedSize -= (UInt32)Marshal.SizeOf(typeof(ICA_STACK_STATE_HEADER));

                        // Checked after the header has been consumed, so DataLength is compared
                        // only with the bytes that follow it.
                        if (header.DataLength > returnedSize)
                        {
                            throw new PorticaException(string.Format("header.DataLength ({0}) > returnedSize ({1})", header.DataLength, returnedSize));
                        }

                        if (header.SdClass == SDCLASS.SD_NETWORK)
                        {
                            // A network record of any other size is rejected rather than partly
                            // read.
                            if ((UInt32)header.DataLength != (UInt32)Marshal.SizeOf(typeof(NETWORKCONFIG2W)))
                            {
                                throw new PorticaException(string.Format("header.DataLength ({0}) != sizeof(NETWORKCONFIG2W) ({1})", header.DataLength, Marshal.SizeOf(typeof(NETWORKCONFIG2W))));
                            }
                            networkConfig = (NETWORKCONFIG2W)Marshal.PtrToStructure(ptr, typeof(NETWORKCONFIG2W));

                            t.Log(FunctionTraceLevel.Lowest, "Rendezvous version {0}", networkConfig.RdvzConfig.Version);
                            // ICA_CTXSIG_NETWORK_CONFIG is always true for HDX Direct
                            string rendezvousStatus = networkConfig.RdvzConfig.Version == 0 ? "N/A" : "Connected";
                            // Rendezvous version 0 is recorded as N/A and any other version as
                            // Connected, both machine-wide and for this session.
                            PicaSessionParametersAccessors tempSetting = new PicaSessionParametersAccessors(LockSetting.Forced, CacheSetting.Bypass);
                            PolicyWriter.SetSetting(tempSetting, "RendezvousStatus", rendezvousStatus);
                            PolicyWriter.SetSetting(typeof(SessionParametersAccessors), (int)ID, "RendezvousStatus", tempSetting.RendezvousStatus);

                            succeeded = true;
                            break;
                        }

                        // Skips a record of another class by its declared length.
                        ptr = IntPtr.Add(ptr, (Int32)header.DataLength);
                        returnedSize -= header.DataLength;
                    }
                }
            }
            catch (Exception e)
            {
                t.Except(e);
            }

            t.Exit();
            return succeeded;
        }

        /// <summary>
        /// Report the transport protocol info and is the SSL in use
        /// </summary>
        public static void reportTLSTrasnportInfo(uint SessionId, bool ReportRendezvousVersion)
        {
            // Static, so it reads network configuration from the IcaSession held in the locked
            // singleton container, not from a particular instance. It sets feature-usage flags for
            // the given session ID. Failures, including a failed network query, are only logged.
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                bool result = false;
                NETWORKCONFIG2W networkConfig = new NETWORKCONFIG2W();
                // The locked item is held only for the query and released before the flags are
                // set.
                using (var icaSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    result = icaSession.Item.RetrieveStackNetworkConfig(ref networkConfig);
                }

                if (!result)
                {
                    t.Log(FunctionTraceLevel.Normal, "Failed to query ICA network config.");
                    return;
                }

                // Report SSL usage
                if (networkConfig.SslConfig.bSslInUse != 0)
                {
                    // The TLS flag is set whenever the stack reports SSL in use.
                    Obrotro.Portica.Interop.CtxFuf.CtxFufSetFeatureUsageFlag(SessionId, (uint)CtxFuf._CTX_FEATURE_USAGE_FLAG.CTX_DTCR_USING_TLS);
                }

                // Report Tripple Hop usage
                if (ReportRendezvousVersion)
                {
                    // Triple hop is reported only when the caller asks, and only for rendezvous
                    // direct v1 or backhaul v2; CONNECTION_RESUME passes false.
                    if (networkConfig.RdvzConfig.Version == (uint)RDVZVERSION.RDVZVERSION_DIRECT_V1 ||
                        networkConfig.RdvzConfig.Version == (uint)RDVZVERSION.RDVZVERSION_BACKHAUL_V2)
                    {
                        Obrotro.Portica.Interop.CtxFuf.CtxFufSetFeatureUsageFlag(SessionId, (uint)CtxFuf._CTX_FEATURE_USAGE_FLAG.CTX_DTCR_TRIPLE_HOP);
                    }
                }

                // Report transport protocol info
                if (networkConfig.Transport == (uint)TRANSPORT_TYPE.Transport_Type_TCP)
                {
                    // TCP and EDT are flagged as TCP and UDP experience respectively; any other
                    // transport is only logged.
                    Obrotro.Portica.Interop.CtxFuf.CtxFufSetFeatureUsageFlag(SessionId, (uint)CtxFuf._CTX_FEATURE_USAGE_FLAG.CTX_DTCR_XPERIENCE_TCP);
                }
                else if (networkConfig.Transport == (uint)TRANSPORT_TYPE.Transport_Type_EDT)
                {
                    Obrotro.Portica.Interop.CtxFuf.CtxFufSetFeatureUsageFlag(SessionId, (uint)CtxFuf._CTX_FEATURE_USAGE_FLAG.CTX_DTCR_XPERIENCE_UDP);
                }
                else
                {
                    t.Log(FunctionTraceLevel.Normal, "Unrecognized transport type for Feature Usage Flag: {0}", networkConfig.Transport);
                }
            }
            catch (Exception e)
            {
                t.Except(e);
            }
            finally
            {
                t.Exit();
            }
        }
        #endregion
    }
}
