/*
 * Tracks one state machine per Windows session and turns Windows session changes, Winlogon and FUS
 * hook calls, controller messages, power events and remote console connects into events posted to
 * the matching machine. _sessionId2Fsms, guarded by _sessionId2FsmsLock, is the shared registry.
 * Machines are added by CreateWinFsm, either from Initialize's enumeration of existing sessions or
 * on demand through RetrieveCreateWinFsm, and removed by DestroyWinFsm. Most handlers look up a
 * machine by session id or session key and post an event; waitable events block the caller until
 * the machine has processed them. Initialize must run before events flow, OnSessionChange waits
 * until SetPorticaReadyEvent is called, and Shutdown stops every machine before it releases the
 * shared singletons.
 */
namespace Obrotro.Portica
{
    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Net;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.ServiceProcess;
    using System.Threading;

    using Obrotro.Diagnostics.Wmi;
    using Obrotro.Portica.Base;
    using Obrotro.Portica.EventLog;
    using Obrotro.Portica.ICA;
    using Obrotro.Portica.Interop;
    using Obrotro.Utils.Diagnostics;
    using CDE;
    using Obrotro.Portica.Configuration;

    /// <summary>
    /// Owns the session registry and three manual-reset events that order start-up and remote
    /// console readiness. It hands itself to a nested SasMonitor, whose thread calls back into
    /// NotifyAllConsoleSAS.
    /// </summary>
    internal class SessionManager
    {
        #region Private member fields

        /// <summary>
        /// Registry of live state machines keyed by Windows session id. Each id maps to at most one
        /// machine because CreateWinFsm uses Dictionary.Add, which throws on a duplicate key. Read
        /// and write it only while holding _sessionId2FsmsLock, since event handlers and the SAS
        /// monitor thread reach it concurrently.
        /// </summary>
        private readonly Dictionary<int, WinBaseFsm> _sessionId2Fsms = new Dictionary<int, WinBaseFsm>();

        /// <summary>
        /// Lock object for _sessionId2Fsms. Monitor locks are re-entrant, so RetrieveCreateWinFsm
        /// and CreateWinFsmForExistingSessions can call CreateWinFsm, which takes the same lock
        /// again, without deadlocking.
        /// </summary>
        private readonly object _sessionId2FsmsLock = new object();

        /// <summary>
        /// Set by SetDisplayManager and read by SessionManagerHandler to switch the display back to
        /// local; it may stay null, in which case the handler does nothing.
        /// </summary>
        private DisplayManager _displayManager;

        /// <summary>
        /// Separate lock, so display-manager access never contends with the session registry lock.
        /// </summary>
        private readonly object _displayManagerLock = new object();

        /// <summary>
        /// Background watcher created in the constructor, started by Initialize, and stopped and
        /// disposed by Shutdown.
        /// </summary>
        private SasMonitor _sasMonitor;

        /// <summary>
        /// Signalled when CreateWinFsm creates a console machine, and reset by DestroyWinFsm once
        /// no remaining machine looks like the console. WaitForConsoleSessionReadyEvent blocks on
        /// it without a timeout.
        /// </summary>
        private ManualResetEvent _consoleSessionReadyEvent = new ManualResetEvent(false);

        /// <summary>
        /// Set by ProcessConsoleConnect after it queues ConsoleConnect to a machine. This class
        /// never resets it, so it is exposed through ConsoleSessionFsmCreatedEvent for callers to
        /// wait on or reset.
        /// </summary>
        private ManualResetEvent _consoleSessionFsmCreatedEvent = new ManualResetEvent(false);

        /// <summary>
        /// Gate for OnSessionChange. Every session-change notification blocks until
        /// SetPorticaReadyEvent signals it, and blocks again after ResetPorticaReadyEvent.
        /// </summary>
        private ManualResetEvent _porticaReadyEvent = new ManualResetEvent(false);

        /// <summary>
        /// Session id of the last PreLogon notification whose machine existed, or -1 when the last
        /// one had no machine. NotifySessionLogon falls back to it when the WTS queries report the
        /// given session as not found.
        /// </summary>
        private int _lastPreLogonSessionId = (-1);

        /// <summary>
        /// Captured once from Environment.OSVersion in the constructor. ProcessConsoleConnect uses
        /// major and minor together to decide whether to poll for a consistent console id.
        /// </summary>
        private int _operatingSystemMajorVersion;

        private int _operatingSystemMinorVersion;

        /// <summary>
        /// True only when the platform is Win32NT and the major version is at least 6, so 6.0
        /// passes and 5.2 fails. It is exposed through OperatingSystemIsSupported.
        /// </summary>
        private bool _operatingSystemIsSupported;

        #endregion Private member fields

        #region Public constructors

        /**
         * Constructor
         */
        public SessionManager()
        {
            // Reads the OS version and creates the SAS monitor without starting it. It also
            // subscribes to the stack manager's IcaDisconnect, so broken ICA connections reach
            // every state machine through ProcessRemoteConsoleDisconnect.
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // The monitor keeps a reference back to this instance. Its thread object is only
            // created here; the thread starts in Initialize.
            _sasMonitor = new SasMonitor(this);

            var os = Environment.OSVersion;

            trace.Log("Windows OS Platform: {0} MajorVersion: {1} MinorVersion: {2}",
                os.Platform, os.Version.Major, os.Version.Minor);

            _operatingSystemMajorVersion = os.Version.Major;

            _operatingSystemMinorVersion = os.Version.Minor;

            // Example: Platform Win32NT with version 6.1 or 10.0 is supported, while a non-NT
            // platform or major version 5 is not. The minor version plays no part in this test.
            if ((os.Platform == PlatformID.Win32NT) && (os.Version.Major >= 6))
            {
                trace.Log("Windows OS version is supported (Windows Vista, Windows 7 , Windows 2008, Windows 2008 R2 or better");
                _operatingSystemIsSupported = true;
            }
            else
            {
                trace.Log(FunctionTraceLevel.FunctionTraceWarning, "Windows OS version is not supported");
                _operatingSystemIsSupported = false;
            }

            // Routes each IcaDisconnect raised by the stack manager to
            // ProcessRemoteConsoleDisconnect. That handler posts a RemoteConsoleDisconnect event
            // to each registered machine, and posts nothing when the registry is empty.
            Singleton<StackManager>.Instance.IcaDisconnect += ProcessRemoteConsoleDisconnect;
        }

        #endregion Public constructors

        #region Public properties

        public int OperatingSystemMajorVersion { get { return _operatingSystemMajorVersion; } }

        public int OperatingSystemMinorVersion { get { return _operatingSystemMinorVersion; } }

        public bool OperatingSystemIsSupported { get { return _operatingSystemIsSupported; } }

        #endregion Public properties

        #region Public methods

        /// <summary>
        /// Brings the service side up in a fixed order: clear the registry key path, start the
        /// network stack, initialize KVM control, start the VCD manager and the SAS monitor, then
        /// create machines for sessions that already exist. The returned value is only the KVM
        /// initialization result, and a KVM failure does not stop the later steps. An exception
        /// from the session enumeration propagates to the caller.
        /// </summary>
        public bool Initialize()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Deletes this registry key path before any machine exists, so the machines created
            // below start with nothing left under it from before.
            NativeRegistryMethods.RemoveRegKeyPath("SOFTWARE\\Obrotro\\ICA\\Session");

            // Initialize network stack manager singleton instance first
            Singleton<StackManager>.Instance.Startup();

            // Initialize KVM control
            var success = Singleton<KVMControl>.Instance.Initialize();

            // Start VCD Manager
            Singleton<VCDManager>.Instance.Start();

            // Start registered event monitors
            _sasMonitor.Start();

            // Runs last, so the stack, KVM, VCD and SAS pieces are already running when machines
            // for existing sessions are created and started. Calling Initialize a second time
            // would call SasMonitor.Start again, which throws InvalidOperationException.
            CreateWinFsmForExistingSessions();

            trace.Exit("completed with result: {0}", success);

            return success; // no need to try failing w/ exception
        }

        /// <summary>
        /// Walks every registered machine under the registry lock. Machines whose
        /// CurrentStateEnumIndex is 12 or 41 are asked to initialize as an already logged-on
        /// session; machines in any other state are left alone. Because the lock is held
        /// throughout, each InitializeLoggedOnExistingSession call runs while other threads are
        /// kept out of the registry.
        /// </summary>
        public void InitializeWinFsmForLoggedOnExistingSessions()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            lock (_sessionId2FsmsLock)
            {
                foreach (var sessionIdFsm in _sessionId2Fsms)
                {
                    var fsm = sessionIdFsm.Value;
                    var winFsmState = fsm.CurrentStateEnumIndex;
                    var isSessionLoggedOn = ((winFsmState == 12)
                            || (winFsmState == 41));
                    if (isSessionLoggedOn)
                    {
                        fsm.InitializeLoggedOnExistingSession();
                    }
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// Enumerates the server's current sessions through WTSEnumerateSessions. It sets up a
        /// machine for each console session and for each RDP session that is not in the listening
        /// state, reusing a registered machine for that id when one exists; other window stations
        /// are ignored. A failed enumeration is only logged and leaves the registry unchanged,
        /// while exceptions are logged and rethrown to Initialize.
        /// </summary>
        private void CreateWinFsmForExistingSessions()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            lock (_sessionId2FsmsLock)
            {
                // Empty array, so the variable is assigned before the out call; on failure the
                // loop below is skipped anyway.
                var pSessionInfos = new WTS_SESSION_INFO[0];

                try
                {
                    // The arguments 0 and 1 are the reserved value and the structure version that
                    // the WTS enumeration call takes.
                    var success =
                        Wtsapi32.WTSEnumerateSessions(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, 0, 1, out pSessionInfos);
                    if (!success)
                    {
                        // GetLastWin32Error is read right after the failing P/Invoke, before any
                        // other call can overwrite it. The binding error is logged by name and any
                        // other code by number; both leave the registry as it was.
                        var err = Marshal.GetLastWin32Error();
                        if (err == Wtsapi32.RPC_S_INVALID_BINDING)
                        {
                            trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                                    "Wtsapi32.WTSEnumerateSessions: failed unexpectedly with last error: RPC_S_INVALID_BINDING");
                        }
                        else
                        {
                            trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                                    "Wtsapi32.WTSEnumerateSessions: failed unexpectedly with last error: {0}", err);
                        }
                    }
                    else
                    {
                        trace.Log(
                                "Wtsapi32.WTSEnumerateSessions: succeeded");

                        foreach (var info in pSessionInfos)
                        {
                            trace.Log(
                                    "WinStationName: {0} SessionId: {1} State: {2}",
                                    info.WinStationName, info.SessionId, info.State.ToString());

                            WinBaseFsm winFsm = null;
                            // Null names become empty and the name is upper-cased. For example,
                            // 'Console' matches CONSOLE and 'rdp-tcp#3' matches the RDP prefix.
                            var winStationName = (info.WinStationName ?? string.Empty).ToUpper();
                            if (winStationName.Equals("CONSOLE"))
                            {
                                // Reuses an existing machine for this id, or otherwise creates one
                                // as a console machine. Either way, its initial state is then set
                                // from the WTS session info and it receives the new-console
                                // session parameters.
                                if (!_sessionId2Fsms.TryGetValue((int)info.SessionId, out winFsm))
                                {
                                    winFsm = CreateWinFsm((int)info.SessionId, WTS_CLIENTPROTOCOLTYPE.Console);
                                }
                                winFsm.SetInitialStateExistingSession(info);
                                winFsm.SessionParametersNewConsoleInfo();
                            }
                            else if (winStationName.StartsWith("RDP")
                                    && (info.State != WTS_CONNECTSTATE_CLASS.WTSListen))
                            {
                                // RDP stations in the listening state are skipped by the outer
                                // test. Other RDP sessions get an Rdp-type machine and the
                                // remote-session parameters instead of the console ones.
                                if (!_sessionId2Fsms.TryGetValue((int)info.SessionId, out winFsm))
                                {
                                    winFsm = CreateWinFsm((int)info.SessionId, WTS_CLIENTPROTOCOLTYPE.Rdp);
                                }
                                winFsm.SetInitialStateExistingSession(info);
                                winFsm.SessionParametersNewRemoteSessionInfo();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The trace records the exception, and the bare rethrow keeps its stack, so
                    // Initialize fails instead of continuing with a partly filled registry.
                    trace.Except(ex);
                    throw;
                }
            }

            trace.Exit();
        }
        /// <summary>
        /// Builds, registers and starts a machine for a positive session id and returns it; for 0
        /// or a negative id nothing is created and null is returned. States are initialized and WMI
        /// fields filled before the machine is put in the registry, so any thread that finds it
        /// there gets a machine with both already set up. The machine is started only after it is
        /// registered, and a duplicate id makes Dictionary.Add throw before Start runs.
        /// </summary>
        private WinBaseFsm CreateWinFsm(int sessionId, WTS_CLIENTPROTOCOLTYPE clientProtocolType)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "SessionId: {0} ClientProtocolType: {1}",
                    sessionId, clientProtocolType);

            WinBaseFsm winFsm = null;
            // Session 0 never gets a machine here; OnSessionChange also filters it out before any
            // handler runs.
            if (sessionId > 0)
            {
                // Create Windows Main Finite State Machine instance
                winFsm = new Win7MainFsm(sessionId, (clientProtocolType == WTS_CLIENTPROTOCOLTYPE.Console));

                // Use the WinSessionFsm instance to setup the state machine.
                winFsm.InitializeStates();

                // Populate the class' and instance's WMI fields
                winFsm.UpdateWMI();

                // Register the winsession object
                lock (_sessionId2FsmsLock)
                {
                    _sessionId2Fsms.Add(sessionId, winFsm);
                }

                //Start the statemachine
                winFsm.Start();

                // Only console machines signal readiness. The event stays set until DestroyWinFsm
                // finds no console-like machine left.
                if (clientProtocolType == WTS_CLIENTPROTOCOLTYPE.Console)
                {
                    // Signal more or less that the Fsm of the console session is about to be ready for remote
                    // console connection.
                    SetConsoleSessionReadyEvent();
                }
                // Stress and provider events are raised for every created machine, with the
                // protocol value cast to uint for the payload. The extra RdpConnect stress event
                // is raised only for Rdp.
                IcaStressEvent.NewSessionCreated((uint)sessionId);

                //Log to event log
                ObrotroProvider.EventWriteEventSessionCreated((uint)sessionId, (uint)clientProtocolType);
                if (clientProtocolType == WTS_CLIENTPROTOCOLTYPE.Rdp)
                {
                    IcaStressEvent.RdpConnect((uint)sessionId);
                }
            }

            trace.Exit();
            return winFsm;
        }

        /// <summary>
        /// Asks WTS for the session's client protocol and falls back to Console whenever the query
        /// fails. The binding error is logged at normal level and other errors as warnings. Callers
        /// therefore treat an unreachable session as a console session, which RetrieveCreateWinFsm
        /// then checks against the existing console machine.
        /// </summary>
        public WTS_CLIENTPROTOCOLTYPE RetrieveClientProtocolType(int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "SessionId: {0}", sessionId);

            var clientProtocolType = WTS_CLIENTPROTOCOLTYPE.Console;
            var retVal = Wtsapi32.WTSQuerySessionProtocolType(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint)sessionId, out clientProtocolType);

            if (!retVal)
            {
                var err = Marshal.GetLastWin32Error();
                if (err == Wtsapi32.RPC_S_INVALID_BINDING)
                {
                    trace.Log("Wtsapi32.WTSQuerySessionProtocolType: failed (expected if Termsrv is not ready) with last error: RPC_S_INVALID_BINDING");
                }
                else
                {
                    trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                            "Wtsapi32.WTSQuerySessionProtocolType: failed unexpectedly with last error: {0}", err);
                }
                // Set explicitly, so the out value left by a failed call is not relied on.
                clientProtocolType = WTS_CLIENTPROTOCOLTYPE.Console;
            }

            trace.Log(
                    "ClientProtocolType: {0} SessionId: {1}",
                    clientProtocolType, sessionId);

            trace.Exit();

            return clientProtocolType;
        }

        /// <summary>
        /// Returns the registered machine for the id, or creates one. Lookup, protocol query and
        /// creation all happen under one hold of the registry lock, so two callers for the same new
        /// id cannot both create a machine. If the session reports Console (or the query failed)
        /// and a machine already matches the active console session id, it returns null instead of
        /// creating a second console machine. It also returns null for ids that CreateWinFsm
        /// refuses.
        /// </summary>
        private WinBaseFsm RetrieveCreateWinFsm(int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "SessionId: {0}", sessionId);

            WinBaseFsm winFsm = null;

            lock (_sessionId2FsmsLock)
            {
                if (_sessionId2Fsms.TryGetValue(sessionId, out winFsm))
                {
                    trace.Log("Found existing FSM for sessionId: {0}", sessionId);
                    return winFsm;
                }

                var clientProtocolType = RetrieveClientProtocolType(sessionId);
                if (clientProtocolType == WTS_CLIENTPROTOCOLTYPE.Console)
                {
                    // Example: session 1 is the active console and has a machine, and a call for
                    // session 3 arrives whose protocol query fails. The Console fallback leads
                    // here, the machine for 1 is found, and null is returned, so the caller logs
                    // an error and posts nothing.
                    WinBaseFsm consoleWinFsm = RetrieveConsoleWinFsm();
                    if (consoleWinFsm != null)
                    {
                        trace.Log(
                                "(!) Critical error: a Console FSM already exists with SessionId: {0}",
                                consoleWinFsm.SessionId);
                        trace.Exit();
                        // winFsm is still null here, because TryGetValue set it to its default on
                        // the miss above.
                        return winFsm;
                    }
                }

                winFsm = CreateWinFsm(sessionId, clientProtocolType);
            }

            trace.Exit();
            return winFsm;
        }

        /// <summary>
        /// Only looks up and never creates, returning null when no machine is registered for the
        /// id. The lock covers just the dictionary read, and logging happens after it is released.
        /// The method is virtual, so a derived class can change how machines are found by id.
        /// </summary>
        public virtual WinBaseFsm RetrieveWinFsm(int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "SessionId: {0}", sessionId);

            WinBaseFsm winFsm = null;
            var bFound = false;

            lock (_sessionId2FsmsLock)
            {
                bFound = _sessionId2Fsms.TryGetValue(sessionId, out winFsm);
            }

            if (bFound)
            {
                trace.Log("Found FSM for sessionId: {0} FSM: {1}", sessionId, winFsm);
            }
            else
            {
                trace.Log("Failed to find FSM for sessionId: {0}", sessionId);
            }

            trace.Exit();
            return winFsm;
        }

        /// <summary>
        /// Calls the machine's own TriggerRemoteConsoleDisconnect directly instead of posting a
        /// queued event. A missing machine is only logged.
        /// </summary>
        public virtual void TriggerRemoteConsoleDisconnect(int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "SessionId: {0}", sessionId);

            var winFsm = RetrieveWinFsm(sessionId);
            if (winFsm == null)
            {
                trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                        "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
            }
            else
            {
                winFsm.TriggerRemoteConsoleDisconnect();
            }

            trace.Exit();
        }

        /// <summary>
        /// Stops and unregisters the machine for the id, purges its WMI data and raises the
        /// destroyed events. It then scans the remaining machines to decide whether the
        /// console-ready event must be reset; this scan runs even when the id was not registered.
        /// The return value only tells whether a machine was found and removed.
        /// </summary>
        public bool DestroyWinFsm(int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "SessionId: {0}", sessionId);

            var bFound = false;

            lock (_sessionId2FsmsLock)
            {
                WinBaseFsm fsm = null;
                bFound = _sessionId2Fsms.TryGetValue(sessionId, out fsm);

                if (bFound)
                {
                    // Stop runs before removal and before the WMI purge, all while the registry
                    // lock is held. No other thread can look the machine up between its stop and
                    // its removal from the registry.
                    fsm.Stop();

                    _sessionId2Fsms.Remove(sessionId);

                    DeleteWMI(sessionId);
                    IcaStressEvent.SessionDestroyed((uint)sessionId);
                    ObrotroProvider.EventWriteEventSessionDestroyed((uint)sessionId);
                }

                // A remaining machine counts as the console if its state name starts with 'Con' or
                // 'RemoteConsole', or if it is in an 'Initial' state and its key equals the active
                // console session id. Example: machine 2 is in 'RemoteSessionLoggedOn' and machine
                // 4 is 'Initial' while the active console is 4, so the ready event stays set. If
                // the active console were 1, the event would be reset.
                var bFoundConsoleFsm = false;
                trace.Log("Check if FSM for console session is still available...");
                foreach (var idFsm in _sessionId2Fsms)
                {
                    var currentStateFsm = idFsm.Value;
                    var currStateName = currentStateFsm.CurrentStateName;

                    if (currStateName.StartsWith("Con") || currStateName.StartsWith("RemoteConsole"))
                    {
                        trace.Log("FSM for console session is found and available.");
                        bFoundConsoleFsm = true;
                        break;
                    }
                    else if (currStateName.StartsWith("Initial"))
                    {
                        var sessionIdConsole = Wtsapi32.WTSGetActiveConsoleSessionId();
                        var sessionIdCurrent = idFsm.Key;
                        if (sessionIdCurrent == sessionIdConsole)
                        {
                            trace.Log("FSM for console session is found in Initial state" +
                                    " with sessionId: {0}", sessionIdCurrent);
                            bFoundConsoleFsm = true;
                            break;
                        }
                    }
                }
                if (!bFoundConsoleFsm)
                {
                    // Clearing the event makes WaitForConsoleSessionReadyEvent block again until
                    // CreateWinFsm creates the next console machine.
                    ResetConsoleSessionReadyEvent();
                }
            }

            trace.Exit();
            return bFound;
        }

        /// <summary>
        /// Purges the metrics stored under the decimal session id string and fires a Delete update
        /// event. Any exception is logged and swallowed, so a WMI failure does not stop
        /// DestroyWinFsm from raising its destroyed events.
        /// </summary>
        internal void DeleteWMI(int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                Singleton<WmiMetricRepository>.Instance.PurgeMetrics(sessionId.ToString());
                FireWmiEvent(sessionId, ICAServiceUpdateType.Delete);
            }
            catch (Exception ex)
            {
                trace.Except(ex);
                trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                        "DeleteWMI failed with generic exception {0}", ex.Message);
            }
            trace.Exit();
        }

        /// <summary>
        /// Builds a session-updated WMI event carrying the id and the update type as an int, and
        /// hands it to the WMI helper. Exceptions are not caught here, so callers other than
        /// DeleteWMI see them.
        /// </summary>
        public void FireWmiEvent(int sessionId, ICAServiceUpdateType type)
        {
            var sessionEvent = new Obrotro_ICAService_Session_Updated();
            sessionEvent.SessionId = sessionId;
            sessionEvent.UpdateType = (int)type;

            Singleton<WMIHelper>.Instance.Fire(sessionEvent);
        }

        /// <summary>
        /// The first pass posts ServiceStop to each machine and waits, with no timeout, until that
        /// machine has processed it; the second pass destroys each one. Working on a copy of the
        /// registry keeps the registry lock free during the waits. After that, KVM, VCD and the
        /// stack manager are closed or stopped and then released, and the SAS monitor is stopped
        /// and disposed.
        /// </summary>
        public void Shutdown()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Stop all WinSessionFsm objects
            var map = MakeSessionId2FsmsShallowCopy();
            // Ids are collected in the first pass, so the second pass destroys exactly the
            // machines that received ServiceStop and not any added meanwhile.
            var sessionIds = new List<int>();
            foreach (var idFsm in map)
            {
                var waitable = new FsmWaitableEvent(EventIds.ServiceStop);

                // Notify WinSessionFsm instance that the Windows service is stopping
                idFsm.Value.PostQueuedEvent(waitable);

                // Wait for the event processor to actually process the event.
                waitable.ProcessIndicator.WaitOne(-1);

                sessionIds.Add(idFsm.Key);
            }

            // Then kill them all off
            foreach (var oneSessionId in sessionIds)
            {
                DestroyWinFsm(oneSessionId);
            }

            // Close and release KVMControl
            Singleton<KVMControl>.Instance.Close();
            Singleton<KVMControl>.Release();

            // Stop VCD Manager monitor
            Singleton<VCDManager>.Instance.Stop();
            Singleton<VCDManager>.Release();

            // Shutdown network stack manager singleton instance
            Singleton<StackManager>.Instance.Shutdown();
            Singleton<StackManager>.Instance.Dispose();
            Singleton<StackManager>.Release();

            // Stop a registered event monitors
            _sasMonitor.Stop();
            // Stop joins the monitor thread before Dispose closes its wait handles, so the thread
            // is no longer waiting when they close. Stop throws if the monitor was never started,
            // that is, if Shutdown runs without Initialize.
            _sasMonitor.Dispose();

            // Unregister session manager exit handler
            Singleton<ExitHandlers>.Instance.Unregister(SessionManagerHandler);

            trace.Exit();
        }

        #endregion Public methods

        #region Notification of session events

        /// <summary>
        /// Entry point for Windows service session-change notifications. It blocks until the ready
        /// gate opens, then dispatches by reason for ids from 1 up to Int32.MaxValue - 1. Session
        /// id 0 is logged as an error and then skipped by the range check. Exceptions from the
        /// handlers are logged and swallowed, so they do not propagate to the service callback.
        /// </summary>
        public void OnSessionChange(SessionChangeDescription changeDescription)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "SessionId: {0} Reason: {1}",
                    changeDescription.SessionId, changeDescription.Reason);

            // This OnSessionChange notification may not unfortunately be
            // syncronized with the first Initializing session change. This
            // lead to WinSessionFsm objects be created and destroyed then.

            trace.Log("Begin to wait for portica to be ready before proceeding.");
            // No timeout: if SetPorticaReadyEvent is never called, this thread stays blocked here.
            _porticaReadyEvent.WaitOne(-1);
            trace.Log("Finished to wait for portica to be ready before proceeding.");

            var sessionId = changeDescription.SessionId;

            if (sessionId == 0)
            {
                trace.Log(FunctionTraceLevel.FunctionTraceError,
                        "(!) Warning: possible invalid sessionId (equal zero) " +
                        "received for session change reason: {0} => assume " +
                        "Interactive Services Detection is enabled",
                        changeDescription.Reason);
            }

            // Example: id 0 and negative ids skip the switch entirely, while id 3 reaches it.
            // Int32.MaxValue itself is also excluded.
            if (sessionId > 0 && sessionId < Int32.MaxValue)
            {
                try
                {
                    // handle every known session change reason
                    switch (changeDescription.Reason)
                    {
                        case SessionChangeReason.ConsoleConnect:
                            ProcessConsoleConnect(sessionId);
                            break;

                        case SessionChangeReason.ConsoleDisconnect:
                            ProcessConsoleDisconnect(sessionId);
                            break;

                        case SessionChangeReason.RemoteConnect:
                            ProcessRemoteConnect(sessionId);
                            break;

                        case SessionChangeReason.RemoteDisconnect:
                            ProcessRemoteDisconnect(sessionId);
                            break;

                        case SessionChangeReason.SessionLogon:
                            NotifySessionLogon(sessionId);
                            break;

                        case SessionChangeReason.SessionLogoff:
                            // A logoff from the service notification only clears
                            // communication-channel events. The machine's Logoff event comes from
                            // OnSessionAgentSessionChange instead.
                            WtsNotifySessionLogoff(sessionId);
                            break;

                        case SessionChangeReason.SessionLock:
                            NotifySessionLock(sessionId);
                            break;

                        case SessionChangeReason.SessionUnlock:
                            NotifySessionUnlock(sessionId);
                            break;

                        case SessionChangeReason.SessionRemoteControl:
                            // Remote-control changes are accepted with no action and no warning.
                            break;

                        default:
                            // unexpected change reason is ignored
                            trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                                    "Unexpected SessionChangeReason: {0} => ignore",
                                    changeDescription.Reason);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                            "(!) Critical error: exception when processing session change event: {0}",
                            ex.Message);
                    trace.Except(ex);
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// Entry point for session-agent notifications. Only SessionLogoff is acted on, through
        /// NotifySessionLogoff, which waits until the machine has processed it; other reasons are
        /// logged and ignored. Unlike OnSessionChange, exceptions are rethrown.
        /// </summary>
        public void OnSessionAgentSessionChange(SessionChangeReason sessionChangeReason, int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "SessionId: {0} Reason: {1}",
                    sessionId, sessionChangeReason);

            try
            {
                // handle only session agent notification of session logoff
                if (sessionChangeReason == SessionChangeReason.SessionLogoff)
                {
                    NotifySessionLogoff(sessionId);
                }
                else
                {
                    // unexpected change reason is ignored
                    trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                            "Unexpected SessionChangeReason: {0} => ignore",
                            sessionChangeReason);
                }
            }
            catch (Exception ex)
            {
                trace.Except(ex);
                throw;
            }
            trace.Exit();
        }

        /// <summary>
        /// Posts ConsoleConnect to the console session's machine, creating the machine if needed.
        /// The notified id and WTSGetActiveConsoleSessionId can disagree, so on version 6.3 and
        /// later (6.3 or 10.0, not 6.2) it first polls the WTS value every 100 ms. Polling stops
        /// when the values match, when WTS returns -1, or after 20 polls. If the values still
        /// differ, the WTS id replaces the notified one.
        /// </summary>
        private void ProcessConsoleConnect(int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "SessionId: {0}", sessionId);

            // Get current console session id
            var winFsmSessionId = sessionId;
            var wtsConsoleSessionId = Wtsapi32.WTSGetActiveConsoleSessionId();

            // quickly detect and postpone processing of console connection until winfsm and wtsapi have consistent console session ids
            if ((_operatingSystemMajorVersion > 6) || ((_operatingSystemMajorVersion == 6) && (_operatingSystemMinorVersion > 2))) // >= Windows 8.1 
            {
                var count = 1;
                trace.Log(FunctionTraceLevel.FunctionTraceAlert, "Win8.1: checking for correct console session");
                // Trace: the notified id is 3 and WTS says 1. Each pass sleeps 100 ms and re-reads
                // the WTS value while count goes 1, 2, and so on. The test 'count++ >= 20' first
                // holds on the twentieth pass, after 2 seconds of sleeping. A WTS value of -1 ends
                // the loop at once and is never used as an override.
                while ((wtsConsoleSessionId != (-1)) && (wtsConsoleSessionId != winFsmSessionId))
                {
                    Thread.Sleep(100);
                    wtsConsoleSessionId = Wtsapi32.WTSGetActiveConsoleSessionId();
                    if (count++ >= 20)
                    {
                        trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                                "(!) Critical error: After 2 sec wait console connect SessionId: {0} and WTS active console SessionId: {1} are different",
                                winFsmSessionId, wtsConsoleSessionId);
                        break;
                    }
                }
            }

            // check if there is inconsistency of console session ids
            if ((wtsConsoleSessionId != (-1)) && (wtsConsoleSessionId != winFsmSessionId))
            {
                trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                        "(!) Critical error: detected inconsistent console connect SessionId: {0} and WTS active console SessionId: {1}",
                        winFsmSessionId, wtsConsoleSessionId);

                if (wtsConsoleSessionId != (-1))
                {
                    trace.Log(FunctionTraceLevel.FunctionTraceAlert,
                            "Overriding possibly invalid SessionId with WTS active console SessionId: {0}",
                            wtsConsoleSessionId);
                    sessionId = wtsConsoleSessionId;
                }
            }

            // Creation goes through RetrieveCreateWinFsm, so a null result here can also mean that
            // a different console machine is already registered.
            var winFsm = RetrieveCreateWinFsm(sessionId);
            if (winFsm != null)
            {
                // Inform WinSessionFsm instance of event
                var evt = new FsmEvent(EventIds.ConsoleConnect);
                // The event is queued, not awaited. The created-event is set right after queuing,
                // so waiters may wake before the machine has handled ConsoleConnect.
                winFsm.PostQueuedEvent(evt);

                // Signal that the console user FSM has been created
                ConsoleSessionFsmCreatedEvent.Set();
            }
            else
            {
                trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                        "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
            }

            trace.Exit();
        }

        /// <summary>
        /// Only looks up, so a disconnect never creates a machine. A missing machine is logged at
        /// normal level as an expected outcome.
        /// </summary>
        private void ProcessConsoleDisconnect(int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "SessionId: {0}", sessionId);

            var winFsm = RetrieveWinFsm(sessionId);
            if (winFsm != null)
            {
                var evt = new FsmEvent(EventIds.ConsoleDisconnect);
                winFsm.PostQueuedEvent(evt);
            }
            else
            {
                // Expected when console session with TSCON to remote disconnect or logoff

                trace.Log("WinFsm not found for sessionId: {0} => expected if console or remote console session logoff", sessionId);
            }

            trace.Exit();
        }

        /// <summary>
        /// Unlike a disconnect, a remote connect may create the machine through
        /// RetrieveCreateWinFsm, using the protocol that WTS reports for the id.
        /// </summary>
        private void ProcessRemoteConnect(int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "SessionId: {0}", sessionId);

            var winFsm = RetrieveCreateWinFsm(sessionId);
            if (winFsm != null)
            {
                var evt = new FsmEvent(EventIds.RemoteConnect);
                winFsm.PostQueuedEvent(evt);
            }
            else
            {
                trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                        "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
            }

            trace.Exit();
        }

        private void ProcessRemoteDisconnect(int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "SessionId: {0}", sessionId);

            // Lookup only; the event is queued without waiting for it to be processed.
            var winFsm = RetrieveWinFsm(sessionId);
            if (winFsm != null)
            {
                var evt = new FsmEvent(EventIds.RemoteDisconnect);
                winFsm.PostQueuedEvent(evt);
            }
            else
            {
                // Not an error, happens when There is only 1 remote session so when
                // that 1 remote session disconnects Win8-1 immediately logs it off, so disconnect and logoff
                // are basically backto back.

                trace.Log("WinFsm not found for sessionId: {0} => expected if remote session logoff", sessionId);
            }

            trace.Exit();
        }

        /// <summary>
        /// Reads the user name and domain from WTS, using '??unknown??' for each query that fails,
        /// and posts a logon event with them to the session's machine. At most two attempts are
        /// made. A second attempt happens only when the machine is missing and either query failed
        /// with ERROR_CTX_WINSTATION_NOT_FOUND; it then uses the id from the last PreLogon.
        /// </summary>
        private void NotifySessionLogon(int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "SessionId: {0}", sessionId);

            var recovered = false;
            // Example: a logon for 5 with no machine and a not-found error sets sessionId to the
            // last PreLogon id, say 3. The second pass then queries names for 3 and posts to
            // machine 3. If _lastPreLogonSessionId is -1, the second pass queries -1 cast to uint,
            // finds no machine, and the loop ends because attempt reaches 2.
            for (var attempt = 0; !recovered && (attempt < 2); ++attempt)
            {
                var username = string.Empty;
                var domain = string.Empty;
                // Error codes are reset on every attempt, so the second pass decides only on its
                // own query results.
                var errorUsername = 0;
                var errorDomain = 0;

                var success = Wtsapi32.WTSQuerySessionUsername(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint)sessionId, out username);
                if (!success)
                {
                    errorUsername = Marshal.GetLastWin32Error();
                    trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                            "WTSQuerySessionUsername failed with last error: {0}", errorUsername);
                    username = "??unknown??";
                }

                success = Wtsapi32.WTSQuerySessionDomain(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint)sessionId, out domain);
                if (!success)
                {
                    errorDomain = Marshal.GetLastWin32Error();
                    trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                            "WTSQuerySessionDomain failed with last error: {0}", errorDomain);
                    domain = "??unknown??";
                }

                trace.Log(FunctionTraceLevel.FunctionTraceVerbose,
                        "Retrieved from WTS API Username: {0} Domain: {1}",
                        username, domain);

                var winFsm = RetrieveWinFsm(sessionId);
                if (winFsm == null)
                {
                    trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                            "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);

                    if ((errorUsername == Wtsapi32.ERROR_CTX_WINSTATION_NOT_FOUND)
                            || (errorDomain == Wtsapi32.ERROR_CTX_WINSTATION_NOT_FOUND))
                    {
                        trace.Log(FunctionTraceLevel.FunctionTraceDebug,
                                "Detected invalid SessionId => " +
                                "attempting to recover by using last PreLogon SessionId: {0}",
                                _lastPreLogonSessionId);
                        sessionId = _lastPreLogonSessionId;
                        // Leaving recovered false lets the loop run again, unless this was already
                        // the second attempt.
                        recovered = false;
                    }
                    else
                    {
                        recovered = true; // escape from loop
                    }
                }
                else
                {
                    recovered = true; // escape from loop

                    var evt = new FsmEventLogon(username, domain);
                    winFsm.PostQueuedEvent(evt);
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// Posts a waitable Logoff event and blocks with no timeout until the machine's processor
        /// signals it. A missing machine is only logged.
        /// </summary>
        private void NotifySessionLogoff(int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "SessionId: {0}", sessionId);

            var winFsm = RetrieveWinFsm(sessionId);
            if (winFsm == null)
            {
                trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                        "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
            }
            else
            {
                var evt = new FsmWaitableEvent(EventIds.Logoff);
                winFsm.PostQueuedEvent(evt);

                // Wait for WinSessionFsm class to process the event
                evt.ProcessIndicator.WaitOne(-1);
            }

            trace.Exit();
        }

        /// <summary>
        /// No state machine is looked up or changed here. Registered events are removed before
        /// unregistered ones.
        /// </summary>
        private void WtsNotifySessionLogoff(int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "SessionId: {0}", sessionId);

            /* Force removing registered and unregistered events of all CommunicationChannelsFacade
             * instances for the session that is logging off.
             */
            Singleton<CommunicationChannelsFacade>.Instance.RemoveRegisteredEventsForAllFacades(sessionId);
            Singleton<CommunicationChannelsFacade>.Instance.RemoveUnregisteredEventsForAllFacades(sessionId);

            trace.Exit();
        }

        /// <summary>
        /// Queues Lock to the machine and then sets the machine's SessionLockedEvent handle at
        /// once. Threads waiting on that handle therefore wake without waiting for the queued event
        /// to be processed. A false return from Set, or an exception from it, is only logged.
        /// </summary>
        private void NotifySessionLock(int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "SessionId: {0}", sessionId);

            var winFsm = RetrieveWinFsm(sessionId);
            if (winFsm == null)
            {
                trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                        "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
            }
            else
            {
                var evt = new FsmEvent(EventIds.Lock);
                winFsm.PostQueuedEvent(evt);

                try
                {
                    // Set the remote session locked event.
                    if (winFsm.SessionLockedEvent.Set())
                    {
                        trace.Log(FunctionTraceLevel.FunctionTraceDebug,
                                "Succeeded to set winBaseFsm.SessionLockedEvent");
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                                "Failed to set winBaseFsm.SessionLockedEvent");
                    }
                }
                catch (Exception ex)
                {
                    trace.Except(ex);
                }
            }

            trace.Exit();
        }

        private void NotifySessionUnlock(int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "SessionId: {0}", sessionId);

            // Lookup only; Unlock is queued without waiting for it to be processed.
            var winFsm = RetrieveWinFsm(sessionId);
            if (winFsm == null)
            {
                trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                        "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
            }
            else
            {
                var evt = new FsmEvent(EventIds.Unlock);
                winFsm.PostQueuedEvent(evt);
            }

            trace.Exit();
        }

        #endregion Notification of session events

        #region Notification of controller events

        /// <summary>
        /// Delivers the two ticket strings of a brokered session to its machine, creating the
        /// machine if absent. Only the string lengths are traced, with null counted as 0, so the
        /// ticket contents are not written to the log here.
        /// </summary>
        public void ProcessBrokeredRemoteSessionTicket(int sessionId, string ticket1, string ticket2)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            trace.Log(FunctionTraceLevel.FunctionTraceDebug,
                    "sessionId: {0} ticket1 length: {1} ticket2 length: {2}",
                    sessionId, (ticket1 ?? string.Empty).Length, (ticket2 ?? string.Empty).Length);

            var winFsm = RetrieveCreateWinFsm(sessionId);
            if (winFsm != null)
            {
                var evt = new FsmEventBrokeredRemoteSessionTicket(ticket1, ticket2);
                winFsm.PostQueuedEvent(evt);
            }
            else
            {
                trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                        "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
            }

            trace.Exit();
        }

        /// <summary>
        /// The authenticator, smart-card authenticator, AAD authenticator and logon-UI keyboard
        /// layout registrations all follow this pattern: find or create the machine, queue one
        /// event, and do not wait.
        /// </summary>
        public void ProcessAuthenticatorRegistered(int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "SessionId: {0}", sessionId);

            var winFsm = RetrieveCreateWinFsm(sessionId);
            if (winFsm != null)
            {
                var evt = new FsmEvent(EventIds.AuthenticatorRegistered);
                winFsm.PostQueuedEvent(evt);
            }
            else
            {
                trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                        "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
            }

            trace.Exit();
        }

        public void ProcessSCardAuthenticatorRegistered(int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "SessionId: {0}", sessionId);

            var winFsm = RetrieveCreateWinFsm(sessionId);
            if (winFsm != null)
            {
                var evt = new FsmEvent(EventIds.SCardAuthenticatorRegistered);
                winFsm.PostQueuedEvent(evt);
            }
            else
            {
                trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                        "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
            }

            trace.Exit();
        }

        public void ProcessAADAuthenticatorRegistered(int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "SessionId: {0}", sessionId);

            var winFsm = RetrieveCreateWinFsm(sessionId);
            if (winFsm != null)
            {
                var evt = new FsmEvent(EventIds.AADAuthenticatorRegistered);
                winFsm.PostQueuedEvent(evt);
            }
            else
            {
                trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                        "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
            }

            trace.Exit();
        }

        public void ProcessLogonUIKbLayoutRegistered(int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "SessionId: {0}", sessionId);

            var winFsm = RetrieveCreateWinFsm(sessionId);
            if (winFsm != null)
            {
                var evt = new FsmEvent(EventIds.LogonUIKbLayoutRegistered);
                winFsm.PostQueuedEvent(evt);
            }
            else
            {
                trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                        "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
            }

            trace.Exit();
        }

        /// <summary>
        /// Unlike the other registration handlers, a user agent registration never creates a
        /// machine; it only looks one up.
        /// </summary>
        public void ProcessUserAgentRegistered(int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "SessionId: {0}", sessionId);

            var winFsm = RetrieveWinFsm(sessionId);
            if (winFsm != null)
            {
                var evt = new FsmEvent(EventIds.UserAgentRegistered);
                winFsm.PostQueuedEvent(evt);
            }
            else
            {
                trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                        "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
            }

            trace.Exit();
        }

        /// <summary>
        /// Passes an AAD nonce response to the current ICA session, if the locked container holds
        /// one. If the session id the request was made for is no longer the active console session,
        /// the nonce bytes are still passed, but the caller's result is replaced by 1366.
        /// </summary>
        public void ProcessAADNonceAsyncReponse(byte[] nonce, Guid correlationId, int sessionId, int result)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "Nonce Size: {0} CorrelationId: {1} SessionId: {2} Result: {3}",
                    nonce.Length, correlationId, sessionId, result);

            int hresult = result;

            var consoleSessionId = Wtsapi32.WTSGetActiveConsoleSessionId();

            // Check if nonce is discarded because the console session has changed since the send
            // async request of AAD nonce
            if (sessionId != consoleSessionId)
            {
                trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                        "Detected console session change during AAD Nonce asynchronous request with SessionId: {0} " +
                        "and current WTS active console SessionId: {1} => Discard AAD Nonce",
                        sessionId, consoleSessionId);
                hresult = 1366;
            }

            // The using block disposes the returned wrapper after the call. The null checks cover
            // both a missing wrapper and an empty item, and in either case the nonce is dropped
            // with a debug trace.
            using (var session = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                if (session != null && session.Item != null)
                {
                    session.Item.ProcessAADNonceAsyncResponse(nonce, correlationId, hresult);
                }
                else
                {
                    trace.Log(FunctionTraceLevel.FunctionTraceDebug,
                            "Unable to retrieve IcaSession object (expected) => discard AAD Nonce");
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// Stores the RCG authentication bytes on the machine first, so they are present whichever
        /// way they are then used. In the two locked states named below they are processed at once
        /// on this thread; otherwise they are handled when the machine processes a queued
        /// RcgAuthentication event. Errors, including a missing machine, are logged and not
        /// rethrown.
        /// </summary>
        public void ProcessRcgSSOnAuthenticationInformation(
                int sessionId, byte[] authenticationInformation)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "SessionId: {0} AuthenticationInformation Size: {1}",
                    sessionId, authenticationInformation.Length);

            try
            {
                var winFsm = RetrieveWinFsm(sessionId);
                if (winFsm == null)
                {
                    trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                            "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
                }
                else
                {
                    trace.Log(FunctionTraceLevel.FunctionTraceDebug, "{0} currentStateName: {1}", winFsm.Name, winFsm.CurrentStateName);

                    // store the RCG authentication info on the fsm
                    winFsm.RcgAuthenticationInfo = authenticationInformation;

                    // [VBL #5985] If the console is disconnected and locked, or if redirect to customer endpoint
                    // is enabled and session is local and locked, then send the credentials immediate, else delay until unlocked

                    if (winFsm.CurrentStateName.Equals("RemoteConsoleDisconnectedLocked") || 
                          (RemotePc.IsEnabled && winFsm.CurrentStateName.Equals("ConsoleLocked")))
                    {
                        winFsm.ProcessRcgCredentialsImmediately();
                    }
                    else
                    {
                        var evt = new FsmEvent(EventIds.RcgAuthentication);
                        winFsm.PostQueuedEvent(evt);
                    }
                }
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }

            trace.Exit();
        }

        /// <summary>
        /// Acts only on Accept or Timeout. A machine whose state starts with 'RemoteConsole' gets
        /// the switch-to-remote-session event, and any other state gets the
        /// switch-to-remote-console event. Either way the caller blocks until the event is
        /// processed. A refusal does nothing, and exceptions are rethrown.
        /// </summary>
        public void OnFusChoiceDialogHookNotification(FusChoiceDialogNotificationType notificationType,
            int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "NotificationType: {0} SessionId: {1}",
                    notificationType, sessionId);

            try
            {
                var winFsm = RetrieveWinFsm(sessionId);
                if (winFsm == null)
                {
                    trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                            "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
                }
                else if ((notificationType == FusChoiceDialogNotificationType.Accept)
                        || (notificationType == FusChoiceDialogNotificationType.Timeout))
                {
                    FsmWaitableEvent evt;
                    if (winFsm.CurrentStateName.StartsWith("RemoteConsole"))
                    {
                        evt = new FsmEventSwitchToRemoteSessionFusAccept(notificationType);
                    }
                    else
                    {
                        evt = new FsmEventSwitchToRemoteConsoleFusAccept(notificationType);
                    }
                    winFsm.PostQueuedEvent(evt);

                    evt.ProcessIndicator.WaitOne(-1);
                }
                else
                {
                    trace.Log("NotificationType: {0} is not Accept or Timeout => do nothing (FUS refused)",
                            notificationType);
                }
            }
            catch (Exception ex)
            {
                trace.Except(ex);
                throw;
            }

            trace.Exit();
        }

        /// <summary>
        /// Dispatches Winlogon hook notifications. When a machine exists, PreLogon, PreLogoff and
        /// both shutdown kinds block until the machine processes their event; unknown types are
        /// logged and ignored.
        /// </summary>
        public void OnWinlogonHookNotification(WinlogonNotificationType notificationType,
            int sessionId, string userSid)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "NotificationType: {0} SessionId: {1} UserSid: {2}",
                    notificationType, sessionId, userSid);

            // [WARNING] WlxLogoff is not reliable and available for some Windows
            // OS versions. It was observed that WlxLogoff is not reliably called
            // from WinlogonNotificationType.PreLogoff ( which calls WlxLogoff API )
            // for disconnected Remote console and Remote session.

            try
            {
                switch (notificationType)
                {
                    case WinlogonNotificationType.PreLogon:
                        NotifySessionPreLogon(sessionId, userSid);
                        break;

                    case WinlogonNotificationType.PreLogoff:
                        NotifySessionPreLogoff(sessionId);
                        break;

                    case WinlogonNotificationType.ShutdownReboot:
                        NotifyShutdownReboot(sessionId);
                        break;

                    case WinlogonNotificationType.ShutdownPowerOff:
                        NotifyShutdownPowerOff(sessionId);
                        break;

                    default:
                        // unexpected change reason is ignored
                        trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                                "Unexpected WinlogonNotificationType: {0} => ignore",
                                notificationType);
                        break;
                }
            }
            catch (Exception ex)
            {
                trace.Except(ex);
                throw;
            }

            trace.Exit();
        }

        /// <summary>
        /// Records the id for NotifySessionLogon's fallback only when a machine exists; otherwise
        /// it is cleared to -1, so a later logon does not fall back to an older id. Then it blocks
        /// until the pre-logon event carrying the user SID is processed.
        /// </summary>
        private void NotifySessionPreLogon(int sessionId, string userSid)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "SessionId: {0} UserSid: {1}", sessionId, userSid);

            var fsm = RetrieveWinFsm(sessionId);
            if (fsm == null)
            {
                trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                        "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
                _lastPreLogonSessionId = (-1);
            }
            else
            {
                _lastPreLogonSessionId = sessionId;

                var evt = new FsmEventPreLogon(userSid);
                fsm.PostQueuedEvent(evt);

                evt.ProcessIndicator.WaitOne(-1);
            }

            trace.Exit();
        }

        private void NotifySessionPreLogoff(int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "SessionId: {0}", sessionId);

            // Lookup only; a missing machine is expected while shutdown is in progress. Otherwise
            // the caller blocks until PreLogoff is processed.
            var winFsm = RetrieveWinFsm(sessionId);
            if (winFsm == null)
            {
                trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                        "(!) Critical error (unless shutdown in progress): FSM does not exist for specified SessionId: {0}", sessionId);
            }
            else
            {
                var evt = new FsmWaitableEvent(EventIds.PreLogoff);
                winFsm.PostQueuedEvent(evt);

                evt.ProcessIndicator.WaitOne(-1);
            }

            trace.Exit();
        }

        /// <summary>
        /// Reboot and power-off share one sequence: look up the machine, set the ICA session's
        /// termination reason (RESTART here), then post a shutdown event (true for reboot) and
        /// wait. The termination reason is set even when no machine exists, and before the machine
        /// sees the shutdown event.
        /// </summary>
        private void NotifyShutdownReboot(int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "SessionId: {0}", sessionId);

            var winFsm = RetrieveWinFsm(sessionId);
            if (winFsm == null)
            {
                trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                        "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
            }

            using (var session = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                if (session != null && session.Item != null)
                {
                    // [WARNING] This operation will take ownership of credentials
                    // and will trigger credential removal in the session agent.
                    session.Item.SetTerminationReason(EXTENDED_TERMINATE_REASONS.RESTART);
                }
                else
                {
                    trace.Log(FunctionTraceLevel.FunctionTraceDebug,
                            "Unable to retrieve IcaSession object (expected) => unable to take ownership of credentials");
                }
            }

            if (winFsm != null)
            {
                var evt = new FsmEventShutdown(true);
                winFsm.PostQueuedEvent(evt);

                evt.ProcessIndicator.WaitOne(-1);
            }

            trace.Exit();
        }

        /// <summary>
        /// Same sequence as NotifyShutdownReboot, but with SHUTDOWN as the termination reason and
        /// false as the shutdown event argument.
        /// </summary>
        private void NotifyShutdownPowerOff(int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "SessionId: {0}", sessionId);

            var winFsm = RetrieveWinFsm(sessionId);
            if (winFsm == null)
            {
                trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                        "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
            }

            using (var session = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                if (session != null && session.Item != null)
                {
                    // [WARNING] This operation will take ownership of credentials
                    // and will trigger credential removal in the session agent.
                    session.Item.SetTerminationReason(EXTENDED_TERMINATE_REASONS.SHUTDOWN);
                }
                else
                {
                    trace.Log(FunctionTraceLevel.FunctionTraceDebug,
                            "Unable to retrieve IcaSession object (expected) => unable to take ownership of credentials");
                }
            }

            if (winFsm != null)
            {
                var evt = new FsmEventShutdown(false);
                winFsm.PostQueuedEvent(evt);

                evt.ProcessIndicator.WaitOne(-1);
            }

            trace.Exit();
        }

        /// <summary>
        /// Passes on only responses from Error to Cancel inclusive. This depends on the enum
        /// keeping those five values next to each other in that order. Exceptions are rethrown.
        /// </summary>
        public void OnRpcaTakeoverControl(RpcaResponseType responseType, int sessionId)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "ResponseType: {0} SessionId: {1}",
                    responseType, sessionId);

            try
            {
                // Handle all five ( User, Timeout, Adapter, Error, and Denied) except
                // unknown one.
                if ((responseType >= RpcaResponseType.Error)
                        && (responseType <= RpcaResponseType.Cancel))
                {
                    NotifyRemotePCTakeover(sessionId, responseType);
                }
                else
                {
                    // unexpected control reason is ignored
                    trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                            "Unexpected RemotePC Control response: {0} => ignore", responseType);
                }
            }
            catch (Exception ex)
            {
                trace.Except(ex);
                throw;
            }

            trace.Exit();
        }

        /// <summary>
        /// Queues the takeover response without waiting, unlike the Winlogon handlers. A missing
        /// machine is only logged.
        /// </summary>
        private void NotifyRemotePCTakeover(int sessionId, RpcaResponseType notificationType)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "SessionId: {0} Response: {1}", sessionId, notificationType);

            var winFsm = RetrieveWinFsm(sessionId);
            if (winFsm == null)
            {
                trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                        "(!) Critical error: FSM does not exist for specified SessionId: {0}", sessionId);
            }
            else
            {
                FsmEvent evt = new FsmEventRemotePCTakeoverControl(notificationType);
                winFsm.PostQueuedEvent(evt);
            }

            trace.Exit();
        }

        #endregion Notification of controller events

        #region Notification of power events

        /// <summary>
        /// Posts PowerSuspend to each machine in turn and waits for each before moving on, so the
        /// total time is the sum of every machine's handling. Iterating a copy keeps the registry
        /// lock free during these waits.
        /// </summary>
        public void NotifyAllPowerSuspend()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            foreach (var idFsm in MakeSessionId2FsmsShallowCopy())
            {
                var fsm = idFsm.Value;

                var evt = new FsmEventPowerSuspend();
                fsm.PostQueuedEvent(evt);

                // Wait for WinSessionFsm class to process the event
                evt.ProcessIndicator.WaitOne(-1);
            }

            trace.Exit();
        }

        /// <summary>
        /// Mirror of NotifyAllPowerSuspend with PowerResume, using the same order and the same
        /// waits with no timeout.
        /// </summary>
        public void NotifyAllPowerResume()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            foreach (var idFsm in MakeSessionId2FsmsShallowCopy())
            {
                var fsm = idFsm.Value;

                var evt = new FsmEventPowerResume();
                fsm.PostQueuedEvent(evt);

                // Wait for WinSessionFsm class to process the event
                evt.ProcessIndicator.WaitOne(-1);
            }

            trace.Exit();
        }

        #endregion Notification of power events

        #region Special lookup methods for Fast User Switching or Remote Console Switching

        /// <summary>
        /// Takes the first registered machine, in dictionary enumeration order, whose state starts
        /// with 'ConsoleDisconnected'. It returns true only if that machine's UserSid equals
        /// userSid; otherwise the out value is reset to null. Only that first match is compared,
        /// using an ordinal, case-sensitive string comparison.
        /// </summary>
        public bool LookupConsoleDisconnectedSessionFsmForUser(
                string userSid, out WinBaseFsm consoleDisconnectedSessionFsm)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "UserSid: {0}", userSid);

            consoleDisconnectedSessionFsm = null;
            lock (_sessionId2FsmsLock)
            {
                foreach (var idFsm in _sessionId2Fsms)
                {
                    var winFsm = idFsm.Value;

                    if (winFsm.CurrentStateName.StartsWith("ConsoleDisconnected"))
                    {
                        trace.Log("Found FSM for console disconnected session with SessionId: {0}",
                                winFsm.SessionId);
                        consoleDisconnectedSessionFsm = winFsm;
                        break;
                    }
                }
            }

            var retVal = false;
            if (consoleDisconnectedSessionFsm != null)
            {
                if (consoleDisconnectedSessionFsm.UserSid == userSid)
                {
                    trace.Log("Found FSM for console disconnected session specified user" +
                            " with SessionId: {0} UserSid: {1}",
                            consoleDisconnectedSessionFsm.SessionId,
                            consoleDisconnectedSessionFsm.UserSid);
                    retVal = true;
                }
                else
                {
                    trace.Log("Found FSM for remote session user is different" +
                            " (or no user logged on) with SessionId: {0} UserSid: {1}",
                            consoleDisconnectedSessionFsm.SessionId,
                            consoleDisconnectedSessionFsm.UserSid);
                    consoleDisconnectedSessionFsm = null;
                }
            }

            trace.Exit();
            return retVal;
        }

        /// <summary>
        /// Same first-match rule as the console lookup, over states starting with
        /// RemoteSessionDisconnected, RemoteSessionLocked or RemoteSessionLoggedOn. Example: if the
        /// first such machine belongs to SID A and userSid is B, the result is false with a null
        /// out value, even if a later machine belongs to B.
        /// </summary>
        public bool LookupRemoteSessionFsmForUser(
                string userSid, out WinBaseFsm remoteSessionFsm)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "UserSid: {0}", userSid);

            remoteSessionFsm = null;
            lock (_sessionId2FsmsLock)
            {
                foreach (var idFsm in _sessionId2Fsms)
                {
                    var winFsm = idFsm.Value;

                    var stateName = winFsm.CurrentStateName;
                    if (stateName.StartsWith("RemoteSessionDisconnected")
                            || stateName.StartsWith("RemoteSessionLocked")
                            || stateName.StartsWith("RemoteSessionLoggedOn"))
                    {
                        trace.Log("Found FSM for remote session with SessionId: {0}",
                                winFsm.SessionId);
                        remoteSessionFsm = winFsm;
                        break;
                    }
                }
            }

            var retVal = false;
            if (remoteSessionFsm != null)
            {
                if (remoteSessionFsm.UserSid == userSid)
                {
                    trace.Log("Found FSM for remote session specified user" +
                            " with SessionId: {0} UserSid: {1}",
                            remoteSessionFsm.SessionId,
                            remoteSessionFsm.UserSid);
                    retVal = true;
                }
                else
                {
                    trace.Log("Found FSM for remote session user is different" +
                            " (or no user logged on) with SessionId: {0} UserSid: {1}",
                            remoteSessionFsm.SessionId,
                            remoteSessionFsm.UserSid);
                    remoteSessionFsm = null;
                }
            }

            trace.Exit();
            return retVal;
        }

        /// <summary>
        /// Returns the first machine in a 'RemoteSessionLoggedOn' state whose UserSid differs from
        /// userSid; disconnected or locked remote sessions do not count. The SID test is applied to
        /// each machine inside the loop, so a same-user machine is skipped and the search goes on.
        /// </summary>
        public bool LookupLoggedOnRemoteSessionFsmForAnotherUser(string userSid,
            out WinBaseFsm remoteSessionFsm)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "UserSid: {0}", userSid);

            remoteSessionFsm = null;
            var retVal = false;

            lock (_sessionId2FsmsLock)
            {
                foreach (var idFsm in _sessionId2Fsms)
                {
                    var winFsm = idFsm.Value;

                    var stateName = winFsm.CurrentStateName;

                    if (stateName.StartsWith("RemoteSessionLoggedOn") && (winFsm.UserSid != userSid))
                    {
                        remoteSessionFsm = winFsm;
                        retVal = true;
                        trace.Log("Found FSM for remote session (user different from specified user)" +
                                " with SessionId: {0} UserSid: {1}",
                                remoteSessionFsm.SessionId,
                                remoteSessionFsm.UserSid);
                        break;
                    }
                }
            }

            trace.Exit();
            return retVal;
        }

        /// <summary>
        /// Like LookupLoggedOnRemoteSessionFsmForAnotherUser, but it also accepts disconnected and
        /// locked remote states. The first such machine with a different UserSid is returned.
        /// </summary>
        public bool LookupRemoteSessionFsmForAnotherUser(string userSid,
                out WinBaseFsm remoteSessionFsm)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "UserSid: {0}", userSid);

            remoteSessionFsm = null;
            var retVal = false;

            lock (_sessionId2FsmsLock)
            {
                foreach (var idFsm in _sessionId2Fsms)
                {
                    var winFsm = idFsm.Value;

                    var stateName = winFsm.CurrentStateName;
                    if (stateName.StartsWith("RemoteSessionDisconnected")
                            || stateName.StartsWith("RemoteSessionLocked")
                            || stateName.StartsWith("RemoteSessionLoggedOn"))
                    {
                        if (winFsm.UserSid != userSid)
                        {
                            remoteSessionFsm = winFsm;
                            retVal = true;
                            trace.Log("Found FSM for remote session (user different from specified user)" +
                                    " with SessionId: {0} UserSid: {1}",
                                    remoteSessionFsm.SessionId,
                                    remoteSessionFsm.UserSid);
                            break;
                        }
                    }
                }
            }

            trace.Exit();
            return retVal;
        }

        /// <summary>
        /// Returns the first machine whose state starts with RemoteSessionLocked or
        /// RemoteSessionLoggedOn, whatever its user. Disconnected remote sessions are not matched.
        /// </summary>
        public bool LookupRemoteSessionFsm(out WinBaseFsm remoteSessionFsm)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal);

            var retVal = false;
            remoteSessionFsm = null;

            lock (_sessionId2FsmsLock)
            {
                foreach (var idFsm in _sessionId2Fsms)
                {
                    var winFsm = idFsm.Value;

                    var stateName = winFsm.CurrentStateName;
                    if (stateName.StartsWith("RemoteSessionLocked") || stateName.StartsWith("RemoteSessionLoggedOn"))
                    {
                        trace.Log("Found FSM for remote session with SessionId: {0}", winFsm.SessionId);
                        remoteSessionFsm = winFsm;
                        retVal = true;
                        break;
                    }
                }
            }

            trace.Exit();
            return retVal;
        }

        /// <summary>
        /// Returns the first machine whose state name starts with 'RemoteConsole', whatever the
        /// sub-state.
        /// </summary>
        public bool LookupRemoteConsoleFsm(out WinBaseFsm remoteConsoleFsm)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            var retVal = false;
            remoteConsoleFsm = null;

            lock (_sessionId2FsmsLock)
            {
                foreach (var idFsm in _sessionId2Fsms)
                {
                    var winFsm = idFsm.Value;

                    var stateName = winFsm.CurrentStateName;
                    if (stateName.StartsWith("RemoteConsole"))
                    {
                        trace.Log("Found FSM for remote console with SessionId: {0} UserSid: {1}",
                                winFsm.SessionId, winFsm.UserSid);
                        remoteConsoleFsm = winFsm;
                        retVal = true;
                        break;
                    }
                }
            }

            trace.Exit();
            return retVal;
        }

        #endregion Special lookup methods for Fast User Switching or Remote Console Switching

        #region Retrieval of winsession state machines

        /// <summary>
        /// Snapshot of every registered machine's SessionKey in enumeration order. The array is
        /// sized from Count inside the same lock, so it is always exactly full.
        /// </summary>
        public Guid[] RetrieveFsmSessionKeys()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            lock (_sessionId2FsmsLock)
            {
                var sessionKeys = new Guid[_sessionId2Fsms.Count];
                var index = 0;
                foreach (var idFsm in _sessionId2Fsms)
                {
                    var fsm = idFsm.Value;

                    sessionKeys[index++] = fsm.SessionKey;
                }

                trace.Exit();
                return sessionKeys;
            }
        }

        /// <summary>
        /// Reports only machines whose CurrentStateEnumIndex lies in 12–15, 22–24, 26, 27 or 41–43;
        /// every other machine is logged as discarded. Example: indexes 13, 25 and 41 give two
        /// keys, because 25 falls in none of the ranges.
        /// </summary>
        public Guid[] RetrieveFsmActiveSessionKeys()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            lock (_sessionId2FsmsLock)
            {
                var sessionKeys = new List<Guid>(_sessionId2Fsms.Count);

                foreach (var idFsm in _sessionId2Fsms)
                {
                    var fsm = idFsm.Value;

                    var state = fsm.CurrentStateEnumIndex;

                    if (((state >= 12) && (state <= 15)) ||
                        ((state >= 22) && (state <= 24)) ||
                        (state == 26) || (state == 27) ||
                        ((state >= 41) && (state <= 43)))
                    {
                        trace.Log(FunctionTraceLevel.FunctionTraceNormal,
                                "Found Fsm: {0} curr: {1}  => reporting sessionKey: {2}",
                                fsm.Name, fsm.CurrentStateName, fsm.SessionKey);

                        sessionKeys.Add(fsm.SessionKey);
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.FunctionTraceNormal,
                                "Found Fsm: {0} curr: {1} => discarding sessionKey: {2}",
                                fsm.Name, fsm.CurrentStateName, fsm.SessionKey);
                    }
                }

                trace.Exit();
                return sessionKeys.ToArray();
            }
        }

        /// <summary>
        /// Linear search by SessionKey under the registry lock that returns the first match or
        /// null. If two machines shared a key, the one enumerated first would be returned.
        /// </summary>
        public WinBaseFsm RetrieveWinFsm(Guid sessionKey)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            trace.Log("SessionKey: {0}", sessionKey);

            WinBaseFsm winFsm = null;
            lock (_sessionId2FsmsLock)
            {
                foreach (var idFsm in _sessionId2Fsms)
                {
                    var fsm = idFsm.Value;

                    if (fsm.SessionKey == sessionKey)
                    {
                        winFsm = fsm;
                        break;
                    }
                }
            }

            if (winFsm != null)
            {
                trace.Log("Found FSM for sessionKey: {0} FSM: {1}",
                        sessionKey, winFsm);
            }
            else
            {
                trace.Log("Failed to find FSM for sessionKey: {0}",
                        sessionKey);
            }

            trace.Exit();
            return winFsm;
        }

        /// <summary>
        /// Same search, but a key match only counts while the machine's state starts with
        /// 'RemoteSession'. A console or remote-console machine with that key yields null.
        /// </summary>
        public WinBaseFsm RetrieveRemoteSessionWinFsm(Guid sessionKey)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            trace.Log("SessionKey: {0}", sessionKey);

            WinBaseFsm winFsm = null;
            lock (_sessionId2FsmsLock)
            {
                foreach (var idFsm in _sessionId2Fsms)
                {
                    var fsm = idFsm.Value;

                    if ((fsm.SessionKey == sessionKey)
                            && (fsm.CurrentStateName.StartsWith("RemoteSession")))
                    {
                        winFsm = fsm;
                        break;
                    }
                }
            }

            if (winFsm != null)
            {
                trace.Log("Found RemoteSession session FSM for sessionKey: {0} FSM: {1}",
                        sessionKey, winFsm);
            }
            else
            {
                trace.Log("Failed to find RemoteSession session FSM for sessionKey: {0}",
                        sessionKey);
            }

            trace.Exit();
            return winFsm;
        }

        /// <summary>
        /// Finds the machine whose own SessionId equals the WTS active console session id, which is
        /// read once before the lock is taken. The scan compares each machine's SessionId rather
        /// than the dictionary keys; CreateWinFsm stores each machine under the id it was built
        /// with.
        /// </summary>
        public WinBaseFsm RetrieveConsoleWinFsm()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            var sessionId = Wtsapi32.WTSGetActiveConsoleSessionId();

            trace.Log("Console sessionId: {0}", sessionId);

            WinBaseFsm winFsm = null;
            lock (_sessionId2FsmsLock)
            {
                foreach (var idFsm in _sessionId2Fsms)
                {
                    var fsm = idFsm.Value;

                    if (fsm.SessionId == sessionId)
                    {
                        winFsm = fsm;
                        break;
                    }
                }
            }

            if (winFsm != null)
            {
                trace.Log("Found FSM for console sessionId: {0} FSM: {1}",
                        sessionId, winFsm);
            }
            else
            {
                trace.Log("Failed to find FSM for console sessionId: {0}",
                        sessionId);
            }

            trace.Exit();
            return winFsm;
        }
        #endregion Retrieval of winsession state machines

        #region Processing to monitor events

        /// <summary>
        /// Called from the SAS monitor thread. It posts a separate CtrlAltDel event to every
        /// registered machine, console or not, without waiting, so the lock is held only while the
        /// events are queued.
        /// </summary>
        public void NotifyAllConsoleSAS()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            lock (_sessionId2FsmsLock)
            {
                foreach (var idFsm in _sessionId2Fsms)
                {
                    var evt = new FsmEvent(EventIds.CtrlAltDel);
                    idFsm.Value.PostQueuedEvent(evt);
                }
            }
            trace.Exit();
        }

        /// <summary>
        /// Handler for the stack manager's IcaDisconnect; only the broken-connection reason is
        /// forwarded.
        /// </summary>
        private void ProcessRemoteConsoleDisconnect(BrokenCnxnArgs arg)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            NotifyAllRemoteConsoleDisconnect(arg.Reason);

            trace.Exit();
        }

        /// <summary>
        /// Each machine gets its own RemoteConsoleDisconnect event carrying the reason. Afterwards,
        /// outside the registry lock, the session agent is told directly with the remote-console
        /// session type if the console machine is showing the cancel-reason modal dialog.
        /// </summary>
        private void NotifyAllRemoteConsoleDisconnect(BROKENCLASS reason)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.FunctionTraceNormal,
                    "Reason: {0}", reason);

            lock (_sessionId2FsmsLock)
            {
                foreach (var idFsm in _sessionId2Fsms)
                {
                    var evt = new FsmEventRemoteConsoleDisconnect(reason);
                    idFsm.Value.PostQueuedEvent(evt);
                }
            }
            
            var consoleSessionFsm = RetrieveConsoleWinFsm();

            if (consoleSessionFsm != null && consoleSessionFsm.DisplayingCancelReasonModalDialogToUser)
            {
                consoleSessionFsm.DirectNotifySessionAgentOfDisconnect(SessionType.SessionTypeRemoteConsole);
            }
            
            trace.Exit();
        }

        /// <summary>
        /// Offers a remote console connection to every machine one at a time, waiting for each to
        /// process its event before the next. Only the console machine's Result sets the outputs:
        /// success sets remoteConsoleConnectSuccess, and failure sets sessionCreationFailed. If no
        /// console machine was found before the loop, both outputs stay false.
        /// </summary>
        public void NotifyAllRemoteConsoleConnect(IcaConnection connection, IcaClientStack stack, IPAddress remoteIPAddress,
            bool connectionAlreadyAccepted, out bool remoteConsoleConnectSuccess, out bool sessionCreationFailed)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            remoteConsoleConnectSuccess = false;
            sessionCreationFailed = false;

            // Looked up once before the loop, so the machine compared below is the console machine
            // as it was at the start of the call.
            var consoleSessionFsm = RetrieveConsoleWinFsm();

            foreach (var idFsm in MakeSessionId2FsmsShallowCopy())
            {   
                // A new event object per machine, because each one carries its own
                // ProcessIndicator and Result. The last constructor argument is always false here.
                var evt = new FsmEventRemoteConsoleConnect(connection, stack, remoteIPAddress, connectionAlreadyAccepted, false);

                var fsm = idFsm.Value;

                fsm.PostQueuedEvent(evt);

                // VBL#2 Bug [636362] - Obrotro.Portica.ICA.IcaException
                // Changed Pica Win FSM code to process only one remote
                // console connection at a time. So this event is now
                // synchronously processed.
                evt.ProcessIndicator.WaitOne(-1);

                if (fsm == consoleSessionFsm)
                {
                    if (evt.Result)
                    {
                        trace.Log(FunctionTraceLevel.FunctionTraceDebug,
                                "Succeeded to process RemoteConsoleConnect event with Console session FSM: {0}",
                                fsm);
                        remoteConsoleConnectSuccess = true;
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                                "Failed to process RemoteConsoleConnect event with Console session FSM: {0}",
                                fsm);
                        remoteConsoleConnectSuccess = false;
                        sessionCreationFailed = true;
                    }
                }
            }

            trace.Exit();
        }

        #endregion Processing to monitor events

        #region Remote Connection Manager user management pass through

        /// <summary>
        /// Queues LogoffUserCmd to the first machine with the key. It returns true once the command
        /// is queued, not once the logoff has happened, and false if no key matches.
        /// </summary>
        public bool LogoffUser(Guid sessionKey)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            var result = false;

            lock (_sessionId2FsmsLock)
            {
                foreach (var idFsm in _sessionId2Fsms)
                {
                    var fsm = idFsm.Value;

                    if (fsm.SessionKey == sessionKey)
                    {
                        var evt = new FsmEvent(EventIds.LogoffUserCmd);
                        fsm.PostQueuedEvent(evt);
                        result = true;
                        break;
                    }
                }
            }

            if (!result)
            {
                trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                        "Failed to find session with SessionKey: {0}", sessionKey);
            }

            trace.Exit();
            return result;
        }

        /// <summary>
        /// Same as LogoffUser, but queues DisconnectUserCmd.
        /// </summary>
        public bool DisconnectUser(Guid sessionKey)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            var result = false;

            lock (_sessionId2FsmsLock)
            {
                foreach (var idFsm in _sessionId2Fsms)
                {
                    var fsm = idFsm.Value;

                    if (fsm.SessionKey == sessionKey)
                    {
                        var evt = new FsmEvent(EventIds.DisconnectUserCmd);
                        fsm.PostQueuedEvent(evt);
                        result = true;
                        break;
                    }
                }
            }

            if (!result)
            {
                trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                        "Failed to find session with SessionKey: {0}", sessionKey);
            }

            trace.Exit();
            return result;
        }

        /// <summary>
        /// Acts only when the machine for the active console session is in a state starting with
        /// 'RemoteConsole'. A local console state, or no console machine, returns false.
        /// </summary>
        public bool DisconnectRemoteConsoleUser()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            var result = false;

            var consoleSessionFsm = RetrieveConsoleWinFsm();

            if ((consoleSessionFsm != null) && consoleSessionFsm.CurrentStateName.StartsWith("RemoteConsole"))
            {
                var evt = new FsmEvent(EventIds.DisconnectUserCmd);
                consoleSessionFsm.PostQueuedEvent(evt);
                result = true;
            }

            if (!result)
            {
                trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                        "Failed to find RemoteConsole session");
            }

            trace.Exit();
            return result;
        }

        /// <summary>
        /// Logoff counterpart of DisconnectRemoteConsoleUser, with the same state test.
        /// </summary>
        public bool LogoffRemoteConsoleUser()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            var result = false;

            var consoleSessionFsm = RetrieveConsoleWinFsm();

            if ((consoleSessionFsm != null) && consoleSessionFsm.CurrentStateName.StartsWith("RemoteConsole"))
            {
                var evt = new FsmEvent(EventIds.LogoffUserCmd);
                consoleSessionFsm.PostQueuedEvent(evt);
                result = true;
            }

            if (!result)
            {
                trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                        "Failed to find RemoteConsole session");
            }

            trace.Exit();
            return result;
        }

        /// <summary>
        /// Handles a shut down request from Remote PC (RPC) If the Console session state
        /// is not Active ie: ie. there is no login/session or it is anything other than Active,
        /// this method does nothing and returns false.
        /// </summary>
        /// <returns></returns>
        public bool RemotePCLogoffConsoleUser()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            var result = false;

            // Retrieve the console session fsm and get it's state.  If it is anything but an
            // "Active" state, there is nothing to log off (ie. er, no one is logged in)
            var consoleSessionFsm = RetrieveConsoleWinFsm();

            if (consoleSessionFsm != null)
            {
                var currentStateName = consoleSessionFsm.CurrentStateName;
                trace.Log("current state name = {0}", currentStateName);

                // The prefix 'Console' does not match 'RemoteConsole' names, so a console attached
                // remotely is not logged off through this path.
                if (currentStateName.StartsWith("Console") == true)
                {                          
                    var evt = new FsmEvent(EventIds.LogoffUserCmd);
                    consoleSessionFsm.PostQueuedEvent(evt);
                    result = true;
                }
            }

            if (!result)
            {
                trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                        "Failed to find Console session");
            }

            trace.Exit();
            return result;
        }
        #endregion Remote Connection Manager user management pass through

        #region Data and method related to console session ready for remote console connection

        /**
         * <summary>
         * Sets the event that signals states winsession fsm states
         * of console session corresponds to ready for remote console connection.
         * </summary>
         */
        public void SetConsoleSessionReadyEvent()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _consoleSessionReadyEvent.Set();
            trace.Exit();
        }

        public void ResetConsoleSessionReadyEvent()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _consoleSessionReadyEvent.Reset();
            trace.Exit();
        }

        /// <summary>
        /// Exposed directly, so callers can both wait on the event and reset it.
        /// </summary>
        public ManualResetEvent ConsoleSessionFsmCreatedEvent { get { return _consoleSessionFsmCreatedEvent; } }

        /// <summary>
        /// Opens the gate that OnSessionChange waits on; ResetPorticaReadyEvent closes it again, so
        /// later notifications block.
        /// </summary>
        public void SetPorticaReadyEvent()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _porticaReadyEvent.Set();
            trace.Exit();
        }

        public void ResetPorticaReadyEvent()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _porticaReadyEvent.Reset();
            trace.Exit();
        }
        #endregion Data and method related to console session ready

        /**
         * <summary>
         * Waits for the event that signals that the console session is ready
         * for remote console connection.
         * </summary>
         */
        public void WaitForConsoleSessionReadyEvent()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            trace.Log(FunctionTraceLevel.FunctionTraceDebug,
                    "Begin to wait for console session to be ready for remote console connection...");
            // No timeout. This returns at once while the event is set, and blocks again after
            // ResetConsoleSessionReadyEvent until CreateWinFsm creates a console machine.
            _consoleSessionReadyEvent.WaitOne(-1);
            trace.Log(FunctionTraceLevel.FunctionTraceDebug,
                    "...Finished to wait for console session to be ready for remote console connection.");
            trace.Exit();
        }

        #region Display related methods

        /// <summary>
        /// Sets display manager used to switch display back to local on error.
        /// </summary>
        /// <param name="displayManager"></param>
        public void SetDisplayManager(DisplayManager displayManager)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            lock (_displayManagerLock)
            {
                _displayManager = displayManager;
            }

            trace.Exit();
        }

        /// <summary>
        /// Reads the reference under the display lock; the caller then uses it outside the lock.
        /// </summary>
        public DisplayManager GetDisplayManager()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            DisplayManager displayManager = null;

            lock (_displayManagerLock)
            {
                displayManager = _displayManager;
            }

            trace.Exit();
            return displayManager;
        }

        /// <summary>
        /// Exit handler that Shutdown unregisters. It ignores the exception argument and, if a
        /// display manager has been set, switches the display back to local.
        /// </summary>
        private void SessionManagerHandler(Exception exception)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            var displayManager = GetDisplayManager();
            if (displayManager != null)
            {
                trace.Log("Calling SwitchDisplayToLocal");
                displayManager.SwitchDisplayToLocal();
            }

            trace.Exit();
        }
        #endregion Display related methods

        #region Utility methods

        /// <summary>
        /// Copies the id-to-machine pairs into a new dictionary under the registry lock; the
        /// machines themselves are shared, not cloned. Shutdown, the power notifiers and
        /// NotifyAllRemoteConsoleConnect iterate this copy, so they can block on each machine
        /// without holding the lock.
        /// </summary>
        private Dictionary<int, WinBaseFsm> MakeSessionId2FsmsShallowCopy()
        {
            var result = new Dictionary<int, WinBaseFsm>(_sessionId2Fsms.Count);

            lock (_sessionId2FsmsLock)
            {
                foreach (var idFsm in _sessionId2Fsms)
                {
                    result.Add(idFsm.Key, idFsm.Value);
                }
            }

            return result;
        }

        #endregion Utility methods

        #region Prv SasMonitor class

        /// <summary>
        /// Background thread that waits on a named global auto-reset event. On each signal it has
        /// the session manager post CtrlAltDel to every machine. It can be started only once; Stop
        /// signals its private stop event and joins the thread.
        /// </summary>
        private class SasMonitor : IDisposable
        {
            private Thread _thread;

            private SessionManager _sessionManager;

            /// <summary>
            /// The values match the handles' positions in the array built in ThreadProc, so
            /// WaitAny's return index can be cast straight to this enum. Changing either order
            /// breaks the mapping.
            /// </summary>
            private enum EventIndexes
            {
                SasEventIndex = 0,
                StopEventIndex
            };

            /// <summary>
            /// Manual-reset, so once Stop sets it, the thread sees it on every later wait.
            /// </summary>
            private ManualResetEvent _stopEvent = new ManualResetEvent(false);

            /// <summary>
            /// Created or opened in Start under a Global\ name, so other processes can open the
            /// same event by name. It is null until Start runs.
            /// </summary>
            private EventWaitHandle _sasEvent;

            private bool _alreadyStarted;  // initial value: false

            private bool _alreadyDisposed; // initial value: false

            /// <summary>
            /// Only stores the manager and creates the thread object; no wait handle besides the
            /// stop event exists until Start.
            /// </summary>
            public SasMonitor(SessionManager sessionManager)
            {
                _sessionManager = sessionManager;

                // Create thread instance but don't start thread execution yet.
                _thread = new Thread(ThreadProc);
            }

            /// <summary>
            /// The finalizer path passes false, which only marks the object disposed; the wait
            /// handles are closed only by an explicit Dispose.
            /// </summary>
            ~SasMonitor()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Guarded by _alreadyDisposed, so repeated Dispose calls close the handles only once.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!_alreadyDisposed)
                {
                    if (disposing)
                    {
                        _stopEvent.Close();
                        if (_sasEvent != null)
                        {
                            _sasEvent.Close();
                        }
                    }
                    _alreadyDisposed = true;
                }
            }

            public bool AlreadyStarted { get { return _alreadyStarted; } }

            /// <summary>
            /// Throws on a second call, since a Thread object cannot be started twice. The SAS
            /// event must exist before the thread starts, because ThreadProc builds its handle
            /// array from it immediately.
            /// </summary>
            public void Start()
            {
                if (AlreadyStarted)
                {
                    throw new InvalidOperationException("AlreadyStarted");
                }
                _alreadyStarted = true;

                // Reset stop event before creating thread to reduce risk of
                // stop event not being reset.
                _stopEvent.Reset();

                // Create the event used to signal that a Ctrl+Alt+Del was requested
                _sasEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\PicaSASEvent");

                // Actually, start thread execution.
                _thread.Start();
            }

            /// <summary>
            /// Throws if Start was never called. Join has no timeout, so Stop returns only after
            /// ThreadProc has seen the stop event and exited, including finishing any
            /// NotifyAllConsoleSAS call already in progress.
            /// </summary>
            public void Stop()
            {
                if (!AlreadyStarted)
                {
                    throw new InvalidOperationException("!AlreadyStarted");
                }

                _stopEvent.Set();
                _thread.Join(-1);
            }

            private void ThreadProc()
            {
                var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                var eventHandles = new EventWaitHandle[]{
                    _sasEvent,
                    _stopEvent
                };

                var bStopRequested = false;
                while (!bStopRequested)
                {
                    // WaitAny with no timeout returns the lowest index among signalled handles. If
                    // SAS and stop are signalled together, the SAS is handled first and the stop
                    // is seen on the next wait.
                    var eventIndex = WaitHandle.WaitAny(eventHandles);

                    switch ((EventIndexes)eventIndex)
                    {
                        case EventIndexes.SasEventIndex:
                            trace.Log("EventWaitHandle.WaitAny: SAS event signaled => calling SessionManager.NotifyAllConsoleSAS");
                            _sessionManager.NotifyAllConsoleSAS();
                            break;

                        case EventIndexes.StopEventIndex:
                            trace.Log("EventWaitHandle.WaitAny: stop event signaled => exit ThreadProc");
                            bStopRequested = true;
                            break;

                        default:
                            trace.Log(FunctionTraceLevel.FunctionTraceWarning,
                                    "EventWaitHandle.WaitAny: unexpected event index: {0}",
                                    eventIndex);
                            // Any other index is logged and followed by a one-second pause before
                            // waiting again, so an unexpected result does not spin the loop.
                            Thread.Sleep(1000);
                            break;
                    }
                }

                trace.Exit();
            }
        }

    #endregion Prv SasMonitor class
    }
}
