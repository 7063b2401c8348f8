/*
 * Drives an ICA protocol stack through a queued finite state machine. Public request methods post
 * waitable events to the FSM thread and, when asked to, block on each event's ProcessIndicator and
 * then read the Result the handler wrote. Handlers running on that thread create and destroy the
 * listener set, dispose the single current IcaSession held in a shared LockedContainer singleton,
 * and arm three timers: listen timeout, delayed listener stop and auto-listen. Listener accept
 * callbacks run ProcessAcceptConnection, which opens a client stack, accepts the connection, posts
 * SignalIncomingConnection and hands the connection to SessionManager. Each state entry maps the
 * FSM state to a coarse StackState plus ListenSubstate, then updates the wait handles, WMI and
 * other singletons. Startup must run first, because the destroy methods act only on the FSM thread
 * id that the startup handler records.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Net;
using Microsoft.Win32;
using Obrotro.GroupPolicy;
using Obrotro.GroupPolicy.Accessors;
using Obrotro.GroupPolicy.GpfxObjects;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using Obrotro.Portica.Base;
using Obrotro.Portica.ICA;
using Obrotro.Portica.EventLog;
using Obrotro.Diagnostics.Wmi;
using Obrotro.ICA;
using System.Security.Cryptography;
using Obrotro.Portica.Interop;
using System.Text;

namespace Obrotro.Portica
{
    /// <summary>
    /// Owner of the listener set, the current session slot and the FSM. It derives from
    /// SafeDispose, so SafeDisposeObj releases the FSM timers and the wait handles when the
    /// instance is disposed.
    /// </summary>
    internal class StackManager : SafeDispose
    {
        /// <summary>
        /// Returns the process-wide instance created through Singleton&lt;StackManager&gt;. The
        /// constructor is public too, so calling new directly builds a second, independent instance
        /// with its own FSM and timers.
        /// </summary>
        internal static StackManager Instance
        {
            get { return Singleton<StackManager>.Instance; }
        }

        /// <summary>
        /// Holds the signing delegate registered with native code in ProcessAcceptConnection, so
        /// the garbage collector cannot reclaim the delegate while native code keeps its function
        /// pointer. Shutdown frees it only when IsAllocated is true, so calling Shutdown without a
        /// prior registration does no harm.
        /// </summary>
        private GCHandle gchSignPdCrypt3Packet;

        /// <summary>
        /// Milliseconds. This is the starting value of ShutdownTimeout, which the constructor then
        /// replaces with the ThreadShutdownTimeout policy value.
        /// </summary>
        protected const uint DefaultShutdownTimeout = 2000;
        /// <summary>
        /// Listen timer period in milliseconds, 60 seconds. StartListeners(bool) passes it when the
        /// caller gives no timeout.
        /// </summary>
        protected const uint DefaultListenWaitTimeout = 60000;
        /// <summary>
        /// 300000 milliseconds, five minutes. It is the starting value of AcrListenWaitTimeout.
        /// </summary>
        protected const uint DefaultAcrListenWaitTimeout = 300000;

        /// <summary>
        /// Control code that KillDummyThread sends through Pica.IOCTLStack to the stack handle of
        /// each HDX Direct listener.
        /// </summary>
        private const uint IcaStackHdxDirectKillDummySendClient = 2147486787u;
        /// <summary>
        /// Value RendezvousRequest returns when session reliability is disabled or its configured
        /// port is 0, that is, when no rendezvous is attempted.
        /// </summary>
        private const uint RendezvousNotAvailable = 1627u;
        /// <summary>
        /// Result code that the start-listener handlers store when CreateIcaListeners fails, or
        /// when the listen timer cannot be rearmed during an ACR transient start. Success is
        /// reported as 0.
        /// </summary>
        private const int StartListenersFailed = -2147446777;
        /// <summary>
        /// Result code stored when a start-listeners request arrives while an incoming connection
        /// is still being processed. In that case the request is refused and the state is left as
        /// it is.
        /// </summary>
        private const int StartListenersBusy = -2147446770;
        /// <summary>
        /// Passed as the name length argument of IcaClientStack.ConnectionAccept for every accepted
        /// connection.
        /// </summary>
        private const uint WinStationNameLength = 244u;
        /// <summary>
        /// Values for STUN_USER_CONTEXT.PolicyFlags, each a separate bit. HDX Direct version 1 uses
        /// TurnHelp. Version 2 uses DirectOnly, unless the ForceHdxDirectV2 registry value is a
        /// DWORD above zero, in which case it uses ExternalOnly.
        /// </summary>
        private const byte StunPolicyTurnHelp = 1;
        private const byte StunPolicyDirectOnly = 2;
        private const byte StunPolicyExternalOnly = 4;

        /// <summary>
        /// Disposed and set to null by DestroyIcaListeners, together with the listener list.
        /// </summary>
        protected Obrotro.Portica.ICA.IcaConnection _listenerConnection;
        protected Obrotro.Portica.ICA.IcaListenerStack _listenerStack;
        /// <summary>
        /// Current listener set. CreateIcaListeners rebuilds it, and DestroyIcaListeners disposes
        /// its entries and sets it to null, so readers must expect null between a destroy and the
        /// next create. Enumeration and changes take _lock, including the HDX Direct handler that
        /// appends its listener.
        /// </summary>
        protected List<Obrotro.Portica.ICA.IcaListener> _icaListeners;
        /// <summary>
        /// Written only by UpdateState. It takes the supplied substate when the new state is
        /// Listening and Undefined otherwise, so ListenType reads Normal or Acr only while
        /// listening.
        /// </summary>
        protected ListenSubstate _listenSubstate;
        /// <summary>
        /// When true, every entry into Idle arms the auto-listen timer for 10 ms, and that timer
        /// requests listeners again. EnableAutoListen and DisableAutoListen toggle it.
        /// </summary>
        protected bool _autoListen;
        /// <summary>
        /// Set by the FSM HDX Direct handler after its dedicated listener is created. It is exposed
        /// through HdxDirectListenerCreated.
        /// </summary>
        private bool _hdxDirectListenerCreated;
        /// <summary>
        /// Set after a STUN manager start, through either TriggerHDXDirect version 1 or the version
        /// 2 FSM handler. KillDummyThread does nothing until it is true.
        /// </summary>
        private bool _hdxDirectTriggered;

        /// <summary>
        /// Milliseconds used twice by Shutdown: first to wait for the shutdown event, then to stop
        /// the FSM thread. In the worst case Shutdown takes about twice this value.
        /// </summary>
        protected uint ShutdownTimeout = DefaultShutdownTimeout;
        protected uint ListenWaitTimeout = DefaultListenWaitTimeout;
        protected uint AcrListenWaitTimeout = DefaultAcrListenWaitTimeout;

        /// <summary>
        /// Guards _state, _extendedState, _listenSubstate and the listener list. Monitor locks are
        /// re-entrant, so UpdateState can hold it while the State setter takes it again.
        /// </summary>
        protected readonly object _lock = new object();
        /// <summary>
        /// Serializes ProcessAcceptConnection, so accepts arriving on different listeners are
        /// checked for an existing session and handed to the FSM one at a time.
        /// </summary>
        protected readonly object _connectionAttemptsLock = new object();
        /// <summary>
        /// Manual-reset and created unsignalled. CreateIcaSession resets it at the start and sets
        /// it in its finally block, so Session_ConnectionBroke holds a disconnect notification
        /// until session initialization has finished.
        /// </summary>
        protected
            EventWaitHandle _sessionInitEvent = new
            EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// Created signalled and shared by every listener through CreateListener. All listeners
        /// therefore observe the same handle.
        /// </summary>
        protected EventWaitHandle _icaListenersStartEvent = new EventWaitHandle(true, EventResetMode.ManualReset);

        /// <summary>
        /// Both state fields start at Shutdown, which matches the FSM's initial state, so State
        /// reads Shutdown until the FSM first enters another state.
        /// </summary>
        protected StackState _state = StackState.Shutdown;
        protected ExtendedStackState _extendedState = ExtendedStackState.Shutdown;
        /// <summary>
        /// The four state events mirror State. UpdateStateEvents sets the one that matches and
        /// resets the other three, so callers can block until the stack reaches a given state. None
        /// is set before the first state change.
        /// </summary>
        protected ManualResetEvent _stateIsConnected = new ManualResetEvent(false);
        protected ManualResetEvent _stateIsIdle = new ManualResetEvent(false);
        protected ManualResetEvent _stateIsListening = new ManualResetEvent(false);
        protected ManualResetEvent _stateIsShutdown = new ManualResetEvent(false);

        /// <summary>
        /// Built in the constructor but not running until Startup calls Start. Every request method
        /// posts to it, so calling them before Startup only queues events.
        /// </summary>
        protected Fsm _fsm;

        /// <summary>
        /// Validates reconnect cookies when a connection arrives during ACR permanent listening.
        /// </summary>
        protected Acr _acr = new Acr();

        /// <summary>
        /// Maps the hash code of each upper-case whitelisted driver name to the name itself.
        /// CreateConfig checks both the key and the stored string, so a different name that happens
        /// to share a hash code is still rejected.
        /// </summary>
        protected Dictionary<int, string> _driverNamesWlHashtable = new Dictionary<int, string>();

        /// <summary>
        /// Driver DLL names accepted by CreateConfig. A WdDLL or PdDll whose invariant upper-case
        /// form is not in this list is replaced by an empty string.
        /// </summary>
        protected static readonly string[] _driverNamesWl =
       {
            "WDICA", "PDRFRAME", "PDCRYPT1", "PDCRYPT2", "TDICA"
        };

        protected OperatingSystem _os = Environment.OSVersion;

        /// <summary>
        /// Sentinel for "no FSM thread recorded". Shutdown writes it back, and from then on
        /// DestroyIcaListeners and DestroyIcaSession refuse to act on any thread.
        /// </summary>
        protected const int InvalidThreadId = -1;
        /// <summary>
        /// Set by Shutdown_OnRequestStartup on the FSM thread. The destroy methods compare it with
        /// the current managed thread id and do nothing when the two differ.
        /// </summary>
        protected int _fsmThreadId = InvalidThreadId;

        public delegate void StackEvent();
        /// <summary>
        /// Raised from the listen timer callback on a timer thread, after that callback has
        /// cancelled the listeners and queued SignalListenTimerFired.
        /// </summary>
        public event StackEvent ListenTimeout;

        public delegate void DisconnectEvent(BrokenCnxnArgs args);
        /// <summary>
        /// Raised by Session_ConnectionBroke after session initialization completes. The ACR
        /// permanent-listening handler also invokes it directly on the FSM thread to disconnect the
        /// old session.
        /// </summary>
        public event DisconnectEvent IcaDisconnect;

        public StackManager()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());


            // Policy is read with CachedPolicy locking and BypassCache, so each accessor built
            // this way fetches fresh values instead of reusing an earlier read.
            PicaSessionParametersAccessors accessorConfiguration =
                new PicaSessionParametersAccessors(
                    LockSetting.CachedPolicy,
                    CacheSetting.BypassCache);

            // The policy value is cast to uint and used in milliseconds by Shutdown.
            ShutdownTimeout = (uint)accessorConfiguration.ThreadShutdownTimeout;
            functionTrace.Log("ShutdownTimeout: {0}", ShutdownTimeout);
            // Clears the shared session slot so that no session left from an earlier instance is
            // treated as current.
            Singleton<LockedContainer<IcaSession>>.Instance.SetItem(null);
            // Builds the whitelist lookup. Each name is upper-cased with the invariant culture,
            // matching how CreateConfig upper-cases the driver names it checks.
            foreach(string driver in _driverNamesWl) {
                string uCaseDriver = driver.ToUpper(CultureInfo.InvariantCulture);
                // A duplicate hash key makes Dictionary.Add throw. That entry is logged and
                // skipped instead of failing construction, so a colliding name is left out of the
                // whitelist.
                try
                {
                    _driverNamesWlHashtable.Add(uCaseDriver.GetHashCode(), uCaseDriver);
                }
                catch(Exception e)
                {
                    functionTrace.Log(FunctionTraceLevel.Error, "Key: 0x{0:X8} DriverName: '{1}' => Key/Value add failed with exception: '{2}'",
                            uCaseDriver.GetHashCode(), uCaseDriver, e.Message);
                }
            }

            // The FSM is created last because its constructor stores this owner and creates its
            // timers disabled. Nothing runs until Startup.
            _fsm = new Fsm(this);

            functionTrace.Exit();
        }
		
		public void KillDummyThread()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            

            // Acts only after HDX Direct has been triggered and while a listener list exists.
            // Otherwise the call returns without sending anything.
            if (HdxDirectTriggered && _icaListeners != null)
            {
                // Holding _lock keeps the list from being replaced while it is enumerated.
                lock (_lock)
                {
                    // Every HDX Direct listener receives the control code, and the other listener
                    // types are skipped.
                    foreach (IcaListener l in _icaListeners)
                    {
                        if (l.IsHdxDirectListener)
                        {
                            functionTrace.Log(FunctionTraceLevel.Info, "Hdx-Direct connected. Killing dummy thread");

                            uint bytesReturned;
                            uint status = Pica.IOCTLStack(l.IcaListenerStackHandle, IcaStackHdxDirectKillDummySendClient,
                                IntPtr.Zero, 0u,
                                IntPtr.Zero, 0u, out bytesReturned);

                            // A non-S_OK status is only logged. The loop continues with the
                            // remaining listeners and the method reports nothing to the caller.
                            if (status != NativeConstants.S_OK)
                            {
                                functionTrace.Log(FunctionTraceLevel.Error,
                                "ICA_STACK_HDX_DIRECT_KILL_DUMMY_SEND_CLIENT Status:{0}",
                                status);
                            }

                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the HDX Direct port range through the two ref parameters. The policy value must
        /// have the form "min,max". For example "50000,50100" yields 50000 and 50100, while "50000"
        /// or "a,b" leave the 55000–55250 defaults in place. The method does not check that min is
        /// below max.
        /// </summary>
        public void GetHdxDirectPortRange(ref ushort min, ref ushort max)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Defaults are written before anything else, so the caller's initial values are
            // overwritten and every return path leaves a usable range.
            min = 55000;
            max = 55250;

            IcaMiscellaneaAccessors ica = new IcaMiscellaneaAccessors(LockSetting.CachedPolicy, CacheSetting.BypassCache);
            string range = ica.HDXDirectPortRange;

            // An empty policy string means no range is configured, and the method returns with the
            // defaults.
            if (range.Length == 0)
            {
                functionTrace.Log(FunctionTraceLevel.Info,
                "Port range policy read failed. Using default port range");
                functionTrace.Exit();
                return;
            }
            functionTrace.Log(FunctionTraceLevel.Info,
                "HdxDirect port range configured in the policy is: {0}",range);

            try
            {
                // Splits on the comma only. The parts are not trimmed, but ushort.TryParse with
                // its default integer style accepts leading and trailing white space, so "50000,
                // 50100" also parses.
                string[] ports = range.Split(new[] { ',' });
                if (ports.Length == 2)
                {
                    ushort tmp_min, tmp_max;
                    // Both parts must parse as 0–65535, and min and max are assigned only after
                    // both succeed. A partial parse therefore never leaves a mixed range.
                    if (ushort.TryParse(ports[0], out tmp_min) && ushort.TryParse(ports[1], out tmp_max))
                    {
                        min = tmp_min;
                        max = tmp_max;                    
                    }
                    else
                    {
                        // These exceptions are thrown only to reach the catch below, which logs
                        // them and keeps the defaults.
                        throw new PorticaException("Port range parsing failed");
                    }
                   
                }
                else
                {
                    throw new PorticaException("Incorrect Port range format");
                }
            }
            catch (Exception e)
            {
                functionTrace.Except(e);
                functionTrace.Log(FunctionTraceLevel.Info,"Port range Exception received. Using default values");
                
            }
            // Logs the raw policy string, not the parsed values.
            functionTrace.Log(FunctionTraceLevel.Info,
                "Port Range is {0}", range);

            functionTrace.Exit();

        }

        /// <summary>
        /// Returns the lowest port from min upward that no existing HDX Direct listener uses. For
        /// example, with min 55000 and listeners on 55000 and 55001, the result is 55002. A min of
        /// 0 stops the loop at once and 0 is returned. The listener list must not be null;
        /// Generic_OnSignalHdxDirect creates it before calling here.
        /// </summary>
        public ushort GetHdxDirectListenerPort(ushort min, ushort max)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            uint port = min;
            List<uint> ports = new List<uint>();

            // The listener ports are collected and probed under one lock, so the answer matches
            // one consistent snapshot of the list.
            lock (_lock)
            {
                foreach (IcaListener l in _icaListeners)
                {
                    if (l.IsHdxDirectListener)
                    {
                        // Only the first port of each HDX Direct listener counts as taken.
                        ports.Add(l.GetFirstPortNumber());
                    }
                }
                // The port > 0 test stops a start value of 0 from being probed.
                while (port <= max && port > 0)
                {
                    if (ports.Contains(port))
                    {
                        port++;
                    }
                    else
                    {
                        break;
                    }
                }
            }
            functionTrace.Log(FunctionTraceLevel.Info, "HdxDirect port: {0}", port);
            functionTrace.Exit();

            return (ushort)port;
        }
        public bool Startup()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            

            // Clears the shared session slot before the FSM starts, so the first accept does not
            // see a stale session and treat itself as a duplicate.
            Singleton<LockedContainer<IcaSession>>.Instance.SetItem(null);
            // Starts the FSM thread. The RequestStartup event is queued after this so that the
            // thread that handles it is the one the startup handler records as the FSM thread.
            _fsm.Start();
            FsmEventRequestStartup evt = new FsmEventRequestStartup();
            _fsm.PostQueuedEvent(evt);
            // Waits without a timeout. Result is true only when the Shutdown-state handler ran; in
            // any other state the default transition leaves Result at false.
            evt.ProcessIndicator.WaitOne(Timeout.Infinite);
            bool result = evt.Result;

            functionTrace.Exit("Result: {0}", result);
            return result;
        }

        public bool Shutdown()
        {

            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Frees the signing delegate handle first. After this, native code should no longer
            // call the registered signing callback.
            if (this.gchSignPdCrypt3Packet.IsAllocated) gchSignPdCrypt3Packet.Free();
            // Cancels the listeners from the calling thread so that accepts blocked in the
            // listeners return before the FSM destroys them.
            CancelListeners();
            FsmEventRequestShutdown evt = new FsmEventRequestShutdown();
            _fsm.PostQueuedEvent(evt);
            // The return value reports only whether the shutdown event was processed within
            // ShutdownTimeout, not what its handler decided.
            bool result = evt.ProcessIndicator.WaitOne(TimeoutToInt(ShutdownTimeout));
            // Thread could be still stuck at some FSM event processing => wait no more...
            _fsmThreadId = InvalidThreadId;
            // Stops the FSM thread with the same timeout. Because _fsmThreadId was just cleared,
            // any destroy handler that still runs on that thread does nothing.
            _fsm.Stop(TimeoutToInt(ShutdownTimeout));

            functionTrace.Exit("Result: {0}", result);
            return result;
        }

        public bool Reset()
        {

            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Startup is attempted only when the shutdown event was processed in time. If it was
            // not, Reset returns false without restarting.
            bool result = Shutdown();
            if (result)
                result = Startup();

            functionTrace.Exit("Result: {0}", result);
            return result;
        }

        public bool Stop(bool bWait)
        {
            FunctionTrace functionTrace =
                FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            

            // RequestStop is handled in the listening and connected states by destroying the
            // listeners and then the session, and then moving to Idle. Idle and Shutdown take the
            // default transition and leave Result false.
            FsmEventRequestStop evt = new FsmEventRequestStop();
            _fsm.PostQueuedEvent(evt);
            bool result = false;
            // Without waiting, the method returns true as soon as the event is queued, whatever
            // the handler later does.
            if (bWait)
            {
                evt.ProcessIndicator.WaitOne(Timeout.Infinite);
                result = evt.Result;
            }
            else
            {
                result = true;
            }

            functionTrace.Exit("Result: {0}", result);
            return result;
        }

        /// <summary>
        /// Disposes the FSM first, which stops its timers so no callback posts into a closing FSM,
        /// and then closes the wait handles. Nothing happens on the finalizer path, because
        /// everything here is a managed object.
        /// </summary>
        protected override void SafeDisposeObj(bool disposing)
        {
            if (disposing)
            {
                if (_fsm != null)
                    _fsm.Dispose();

                if (_sessionInitEvent != null)
                {
                    _sessionInitEvent.Close();
                }

                if (_icaListenersStartEvent != null)
                {
                    _icaListenersStartEvent.Close();
                }

                if (_stateIsConnected != null)
                {
                    _stateIsConnected.Close();
                }
                if (_stateIsIdle != null)
                {
                    _stateIsIdle.Close();
                }
                if (_stateIsListening != null)
                {
                    _stateIsListening.Close();
                }
                if (_stateIsShutdown != null)
                {
                    _stateIsShutdown.Close();
                }
            }
        }

        public StackState State
        {
            get
            {
                // The lock pairs with UpdateState, which compares and writes _state while holding
                // the same lock.
                lock (_lock)
                {
                    return _state;
                }
            }
            // Protected, so only UpdateState and derived classes change State. The value is
            // written under the lock and traced afterwards.
            protected set
            {
                lock (_lock)
                {
                    _state = value;
                }

                FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose,
                    "State: {0}", _state);
            }
        }

        /// <summary>
        /// Holds the exact FSM state. ExtendedStackState uses the same numbers as StateIdsEnum, so
        /// GenericStateEntryHandler can cast the state's EnumIndex directly.
        /// </summary>
        public ExtendedStackState ExtendedState
        {
            get
            {
                lock (_lock)
                {
                    return _extendedState;
                }
            }
            protected set
            {
                lock (_lock)
                {
                    _extendedState = value;
                }

                FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Verbose,
                    "ExtendedState: {0}", _extendedState);
            }
        }

        /// <summary>
        /// Returns the handle itself, not a copy. A caller can wait on it, but it is closed when
        /// the instance is disposed.
        /// </summary>
        public ManualResetEvent StateIsConnected
        {
            get
            {
                return _stateIsConnected;
            }
        }

        public ManualResetEvent StateIsIdle
        {
            get
            {
                return _stateIsIdle;
            }
        }

        public ManualResetEvent StateIsListening
        {
            get
            {
                return _stateIsListening;
            }
        }

        public ManualResetEvent StateIsShutdown
        {
            get
            {
                return _stateIsShutdown;
            }
        }

        /// <summary>
        /// Normal or Acr while State is Listening, and Undefined in all other states.
        /// </summary>
        public ListenSubstate ListenType
        {
            get
            {
                lock (_lock)
                {
                    return _listenSubstate;
                }
            }
        }

        /// <summary>
        /// Exposes the ACR helper that validates reconnect cookies.
        /// </summary>
        public Acr Acr
        {
            get
            {
                return _acr;
            }
        }

        /// <summary>
        /// Reads the first listener's StackAddress. Byte 0 of Address holds the address family, and
        /// the address bytes start at offset 4: four bytes for IPv4, sixteen for IPv6. Any other
        /// family, or an exception, yields 0.0.0.0. The first listener is the main TCP listener
        /// unless localhost-only access prevented its creation.
        /// </summary>
        public IPAddress IcaListeningIpAddress
        {
            get
            {
                FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                lock (_lock)
                {
                    IPAddress icaIpAddress = new IPAddress(0);

                    if (_icaListeners.Count > 0)
                    {
                        try
                        {
                            // The family in byte 0 decides how many bytes are copied.
                            if (_icaListeners[0].StackAddress.Address[0] == NativeMethods.AF_INET)
                            {
                                byte[] ipAddress = new byte[4];

                                // Copies the four IPv4 bytes starting at offset 4 of the raw
                                // Address array.
                                Array.Copy(_icaListeners[0].StackAddress.Address,
                                           4,
                                           ipAddress,
                                           0,
                                           ipAddress.Length);

                                icaIpAddress = new IPAddress(ipAddress);
                            }
                            else if (_icaListeners[0].StackAddress.Address[0] == NativeMethods.AF_INET6)
                            {
                                byte[] ipAddress = new byte[16];

                                // Copies the sixteen IPv6 bytes starting at the same offset 4.
                                Array.Copy(_icaListeners[0].StackAddress.Address,
                                           4,
                                           ipAddress,
                                           0,
                                           ipAddress.Length);

                                icaIpAddress = new IPAddress(ipAddress);
                            }
                            else
                            {
                                functionTrace.Log("Address Family is not InterNetwork or InterNetwork6 => return 0.0.0.0 IPv4 address");
                                // return default IPv4 address
                                icaIpAddress = new IPAddress(0);
                            }
                        }
                        catch (Exception e)
                        {
                            functionTrace.Except(e); // log exception and continue...
                            // return default IPv4 address
                            icaIpAddress = new IPAddress(0);
                        }
                    }
                    else
                    {
                        functionTrace.Log("No IcaListerner in IcaListeners list => return 0.0.0.0 IPv4 address");
                        // return default IPv4 address
                        icaIpAddress = new IPAddress(0);
                    }

                    functionTrace.Log("IcaIPAddress: {0}", icaIpAddress);
                    functionTrace.Exit();

                    return icaIpAddress;
                }
            }
        }

        public uint IcaListeningPort
        {
            get
            {
                // Reads the policy on every call, with no caching, so a policy change shows up on
                // the next read.
                IcaMiscellaneaAccessors accessor = new IcaMiscellaneaAccessors(LockSetting.CachedPolicy, CacheSetting.BypassCache);

                return (uint)accessor.IcaListenerPortNumber;
            }
        }

        public uint CgpListeningPort
        {
            get
            {
                IcaMiscellaneaAccessors accessor = new IcaMiscellaneaAccessors(LockSetting.CachedPolicy, CacheSetting.BypassCache);

                // A result of 0 means session reliability is not accepted. CreateIcaListeners and
                // RendezvousRequest apply the same enable check before using the port.
                if (accessor.AcceptSessionReliabilityConnections == true)
                {
                    return (uint)accessor.SessionReliabilityPort;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// A nonzero port only when the icawd registry key has SSLEnabled as a DWORD above zero.
        /// SSLPort is used if it is present as a DWORD, and 443 otherwise. A missing key, a
        /// disabled setting, a value of the wrong kind or an exception all give 0, and
        /// CreateIcaListeners then creates no SSL listener.
        /// </summary>
        public uint SslListeningPort
        {
            get
            {
                FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                int port = 0;

                try
                {
                    using (var icawd = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\Terminal Server\Wds\icawd"))
                    {
                        if (icawd != null)
                        {
                            object sslEnabled = icawd.GetValue("SSLEnabled");
                            // Each GetValueKind check comes before the (int) cast, so the unboxing
                            // only runs on values that are really DWORDs.
                            if (sslEnabled != null && icawd.GetValueKind("SSLEnabled") == RegistryValueKind.DWord && (int)sslEnabled > 0)
                            {
                                object sslPort = icawd.GetValue("SSLPort");
                                if (sslPort != null && icawd.GetValueKind("SSLPort") == RegistryValueKind.DWord)
                                {
                                    port = (int)sslPort;
                                }
                                else
                                {
                                    // Fallback when SSL is enabled but no DWORD SSLPort is
                                    // configured.
                                    port = 443;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    functionTrace.Except(e); // log exception and continue...
                }

                return (uint)port;
            }
        }

        public uint WebSocketsListeningPort
        {
            get
            {
                IcaMiscellaneaAccessors accessor = new IcaMiscellaneaAccessors(LockSetting.CachedPolicy, CacheSetting.BypassCache);

                // As with the session reliability port, 0 means WebSockets connections are not
                // accepted.
                if (accessor.AcceptWebSocketsConnections == true)
                {
                    return (uint)accessor.WebSocketsPort;
                }
                else
                {
                    return 0;
                }
            }
        }


        public void EnableAutoListen()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Takes effect the next time Idle is entered. It does not start listening now, even if
            // the stack is currently Idle.
            _autoListen = true;

            functionTrace.Exit();
        }

        public void DisableAutoListen()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Once cleared, Idle_LeaveHandler no longer disarms the auto-listen timer. A timer
            // armed earlier can still fire, and its callback starts listeners only if the FSM is
            // in Idle.
            _autoListen = false;

            functionTrace.Exit();
        }

        public int StartListeners(bool bWait)
        {
            // Normal listening with the 60-second default timeout.
            return StartListeners(DefaultListenWaitTimeout, bWait);
        }

        public int StartListeners(uint timeout, bool bWait)
        {
            // Normal listening with no ACR mode.
            return StartListeners(timeout, bWait, false, false);
        }

        public int StartListenersForAcrTransientListening(uint timeout, bool bWait)
        {
            // uint.MaxValue is the bit pattern of Timeout.Infinite (-1).
            // TimeoutToInt(uint.MaxValue) returns -1, so a transient ACR listen would never time
            // out, and that value is rejected.
            if (timeout == uint.MaxValue)
            {
                throw new ArgumentException("timeout == Timeout.Infinite");
            }

            return StartListeners(timeout, bWait, true, false);
        }

        public int StartListenersForAcrPermanentListening(bool bWait)
        {
            // Permanent ACR listening always passes uint.MaxValue. The Connected-state handler
            // that serves it creates listeners without arming the listen timer.
            return StartListeners(uint.MaxValue, bWait, false, true);
        }

        public int StartListeners(uint timeout, bool bWait, bool bAcrTransientListening, bool bAcrPermanentListening)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // The two ACR modes exclude each other, and permanent mode requires the infinite
            // timeout. Both rules are checked before anything is posted.
            if (bAcrTransientListening && bAcrPermanentListening)
            {
                throw new ArgumentException("bAcrTransientListening && bAcrPermanentListening");
            }

            if (bAcrPermanentListening && (timeout != uint.MaxValue))
            {
                throw new ArgumentException("bAcrPermanentListening && (timeout != Timeout.Infinite)");
            }

            functionTrace.Log(FunctionTraceLevel.Info,
                "State: {0} ListenSubstate: {1} Timeout: {2} bWait: {3} bAcrTransientListening: {4} bAcrPermanentListening: {5}",
                State, ListenType, timeout, bWait, bAcrTransientListening, bAcrPermanentListening);
            // Records the start request in the event log before the FSM sees it, even if the
            // request is later refused.
            EventLog.ObrotroProvider.EventWriteEventStartListening("");
            // Without waiting, the method returns 0, the same value that success produces. Errors
            // then appear only through state changes.
            int result = 0;

            // Transient ACR listening. It is handled from Idle, where listeners are created, and
            // from Listening, where the existing listeners are kept and only the timer is rearmed.
            if (bAcrTransientListening)
            {
                FsmEventRequestStartAcrTransientListening evt =
                    new FsmEventRequestStartAcrTransientListening(timeout);
                _fsm.PostQueuedEvent(evt);
                if (bWait)
                {
                    evt.ProcessIndicator.WaitOne(Timeout.Infinite);
                    result = evt.Result;
                }
            }
            else if (bAcrPermanentListening)
            {
                // Permanent ACR listening is handled only in the Connected state. Other states
                // take the default transition, and the waited Result stays 0.
                FsmEventRequestStartAcrPermanentListening evt =
                    new FsmEventRequestStartAcrPermanentListening();
                _fsm.PostQueuedEvent(evt);
                if (bWait)
                {
                    evt.ProcessIndicator.WaitOne(Timeout.Infinite);
                    result = evt.Result;
                }
            }
            else
            {
                // Normal start. Idle creates the listeners. Listening and transient ACR listening
                // destroy and recreate them. States that are processing an incoming connection
                // refuse with StartListenersBusy.
                FsmEventRequestStartListeners evt =
                    new FsmEventRequestStartListeners(timeout);
                _fsm.PostQueuedEvent(evt);
                if (bWait)
                {
                    evt.ProcessIndicator.WaitOne(Timeout.Infinite);
                    result = evt.Result;
                }
            }

            functionTrace.Exit("Result: {0}", result);
            return result;
        }

        public bool AdjustListenersTimeout(uint timeout, bool bWait)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            functionTrace.Log(FunctionTraceLevel.Info,
                "Timeout: {0}", timeout);

            // The listen timer is rearmed from the moment the handler runs, not from the original
            // start. A Result of false means Timer.Change failed, or that the current state does
            // not handle the request.
            FsmEventRequestAdjustListenersTimeout evt =
                new FsmEventRequestAdjustListenersTimeout(timeout);
            // From Listening_IncomingConnection this request moves the FSM back to Listening. The
            // other listening states stay where they are.
            _fsm.PostQueuedEvent(evt);
            bool result = false;
            if (bWait)
            {
                evt.ProcessIndicator.WaitOne(Timeout.Infinite);
                result = evt.Result;
            }
            else
            {
                result = true;
            }

            functionTrace.Exit("Result: {0}", result);
            return result;
        }

        public bool StopListeners(bool bWait)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Logged before anything is stopped, so the event log records the request even if the
            // FSM later refuses it.
            EventLog.ObrotroProvider.EventWriteEventStopListening("");
            // Cancels the listeners from the caller's thread so that blocked accepts return before
            // the FSM thread disposes them.
            CancelListeners();

            // In Connected and Connected_AcrPermanentListening the listeners are destroyed but the
            // state becomes or stays Connected. In the listening states the FSM moves to Idle.
            FsmEventRequestStopListeners evt = new FsmEventRequestStopListeners();
            _fsm.PostQueuedEvent(evt);
            bool result = false;
            if (bWait)
            {
                evt.ProcessIndicator.WaitOne(Timeout.Infinite);
                result = evt.Result;
            }
            else
            {
                result = true;
            }

            functionTrace.Exit("Result: {0}", result);
            return result;
        }

        public bool StopListenersWithDelay(uint delay, bool bWait)
        {
            FunctionTrace functionTrace =
                FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            EventLog.ObrotroProvider.EventWriteEventStopListening("in " + delay.ToString() + " ms");
            // The handler arms a one-shot timer for delay milliseconds. When it fires, the
            // callback cancels the listeners and the FSM destroys them, unless a start-listeners
            // request was handled in between, which marks the pending stop inactive.
            FsmEventRequestStopListenersWithDelay evt = new FsmEventRequestStopListenersWithDelay(delay);
            _fsm.PostQueuedEvent(evt);
            bool result = false;
            if (bWait)
            {
                evt.ProcessIndicator.WaitOne(Timeout.Infinite);
                result = evt.Result;
            }
            else
            {
                result = true;
            }

            functionTrace.Exit("Result: {0}", result);
            return result;
        }

        public bool StopListenersWithDelay(uint delay, bool bWait, bool bStartAcrPermanentListening)
        {
            FunctionTrace functionTrace =
                FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            EventLog.ObrotroProvider.EventWriteEventStopListening("in " + delay.ToString() + " ms");
            // Same as the two-argument overload, but the flag makes the timer callback also queue
            // RequestStartAcrPermanentListening after the stop. Each delayed-stop request
            // overwrites the stored flag, so a later two-argument call resets it to false.
            FsmEventRequestStopListenersWithDelay evt =
                new FsmEventRequestStopListenersWithDelay(delay, bStartAcrPermanentListening);
            _fsm.PostQueuedEvent(evt);
            bool result = false;
            if (bWait)
            {
                evt.ProcessIndicator.WaitOne(Timeout.Infinite);
                result = evt.Result;
            }
            else
            {
                result = true;
            }

            functionTrace.Exit("Result: {0}", result);
            return result;
        }

        /// <summary>
        /// Initiate and send a rendezvous request over the session reliability port
        /// </summary>
        public uint RendezvousRequest(int protocol, string token, string fqdn,
                                        ushort port, string transactionId, int rendezvousVersion)
        {
            // Builds the full stack configuration and then points PD 0 at the session reliability
            // port, so the rendezvous request goes out over the same transport the CGP listener
            // uses.
            FunctionTrace functionTrace =
                FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            WSCONFIGW config = CreateConfig();

            int cgpPort = 0;
            IcaMiscellaneaAccessors accessor = new IcaMiscellaneaAccessors(LockSetting.CachedPolicy, CacheSetting.BypassCache);
            // Session reliability must be enabled and its port nonzero. Otherwise the method
            // returns RendezvousNotAvailable without calling IcaRendezvous.
            bool isXncEnabled = accessor.AcceptSessionReliabilityConnections;

            if (isXncEnabled)
            {
                cgpPort = accessor.SessionReliabilityPort;
                functionTrace.Log("AcceptSessionReliabilityConnections is enabled on Port {0}", cgpPort);
            }

            if (isXncEnabled && cgpPort != 0)
            {
                // PD name and DLL are set to TdIca after CreateConfig has finished its whitelist
                // check, so these are the values IcaRendezvous receives.
                config.Pd[0].Create.PortNumber = (uint)cgpPort;
                config.Pd[0].Create.PdName = "TdIca";
                config.Pd[0].Create.PdDll = "TdIca";

                return IcaRendezvous.RendezvousRequest(config, protocol, token, fqdn, port,
                                                    transactionId, rendezvousVersion);
            }
            functionTrace.Log(FunctionTraceLevel.Error,
                "RendezvousRequest failed dut CGP not being enabled.");
            return RendezvousNotAvailable;
        }

        public bool CreateIcaSession(DisplayManager display, IcaConnection connection, IcaClientStack stack, IPAddress remoteIPAddr, int sessionId, bool connectionAlreadyAccepted, Guid sessionKey)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool result = false;
            IcaSession icaSession = null;
            // Resetting here makes any disconnect raised during Initialize wait in
            // Session_ConnectionBroke until this method's finally block sets the event.
            _sessionInitEvent.Reset();
            try
            {
                icaSession = new IcaSession(connection, stack, remoteIPAddr, sessionKey);
                // The session reports broken connections through Session_ConnectionBroke, which
                // forwards them to IcaDisconnect subscribers.
                icaSession.ConnectionBroke += new IcaSession.BrokenConnection(Session_ConnectionBroke);

                functionTrace.AOLogSupport(
                        FunctionTraceLevel.AoImpacting,
                        "ICA CONNECTION - Session Checkpoint: Initializing session and opening Virtual Channels. TransactionId: {0}",
                        connection.TransactionId);
                try
                {
                    // Publishes the session in the shared slot before Initialize, so code reached
                    // during initialization can already find it.
                    Singleton<LockedContainer<IcaSession>>.Instance.SetItem(icaSession);
                    // Initialize returns false for an ordinary failure, and PorticaException marks
                    // a failed construction. Other exception types escape after the finally block
                    // runs.
                    result = icaSession.Initialize(display, sessionId, connectionAlreadyAccepted);

                    if (result)
                    {
                        functionTrace.AOLogSupport(
                            FunctionTraceLevel.AoImpacting,
                            "ICA CONNECTION - Session Checkpoint: session.Initialize succeeded. TransactionId: {0}",
                            connection.TransactionId);

                    }
                    else
                    {
                        functionTrace.AOLogSupport(
                            FunctionTraceLevel.AoError,
                            "ICA CONNECTION - Session could not be initialized. TransactionId {0}",
                            connection.TransactionId);
                        // A session that failed to initialize is disposed here. The slot is
                        // cleared below, once the event has been set.
                        icaSession.Dispose();
                        icaSession = null;
                    }
                }
                catch (PorticaException e)
                {
                    functionTrace.Except(e);
                    functionTrace.AOLogSupport(
                        FunctionTraceLevel.AoError,
                        "ICA CONNECTION - Session Checkpoint: failed to create session object. Error: {0}. TransactionId: {1}",
                        e.Message,
                        connection.TransactionId);

                    result = false;
                    // On PorticaException the slot is cleared below, and the listeners are stopped
                    // because result is false.
                    icaSession = null;
                }
            }
            finally
            {
                // Set in finally so that disconnect waiters are released even when an exception
                // other than PorticaException escapes.
                _sessionInitEvent.Set();
            }

            // Replaces the slot with the final outcome: the initialized session on success and
            // null on failure.
            Singleton<LockedContainer<IcaSession>>.Instance.SetItem(icaSession);

            if (!result)
            {
                functionTrace.AOLogSupport(
                       FunctionTraceLevel.AoError,
                       "ICA CONNECTION - Session Checkpoint: error creating session. TransactionId: {0}",
                       connection.TransactionId);

                // A failed session stops listening and waits for the FSM to handle the stop.
                StopListeners(true);
            }

            functionTrace.Exit("Result: {0}", result);
            return result;
        }

        public bool StopIcaSession(bool bWait)
        {
            FunctionTrace functionTrace =
                FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // StopIcaSession disposes the current session. The resulting state depends on the
            // current one: Connected goes to Idle; Connected_AcrPermanentListening,
            // Connected_AcrIncomingConnection and Listening_IncomingConnection go to Listening;
            // other listening states stay put.
            FsmEventRequestStopIcaSession evt = new FsmEventRequestStopIcaSession();
            _fsm.PostQueuedEvent(evt);
            bool result = false;
            if (bWait)
            {
                evt.ProcessIndicator.WaitOne(Timeout.Infinite);
                result = evt.Result;
            }
            else
            {
                result = true;
            }

            functionTrace.Exit("Result: {0}", result);
            return result;
        }

        public bool SignalConnected(bool bWait)
        {
            FunctionTrace functionTrace =
                FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Moves Listening_IncomingConnection, Listening_AcrIncomingConnection and
            // Connected_AcrIncomingConnection to Connected. Other states ignore it, and Result
            // stays false.
            FsmEventSignalConnected evt = new FsmEventSignalConnected();
            _fsm.PostQueuedEvent(evt);
            bool result = false;
            if (bWait)
            {
                evt.ProcessIndicator.WaitOne(Timeout.Infinite);
                result = evt.Result;
            }
            else
            {
                result = true;
            }

            functionTrace.Exit("Result: {0}", result);
            return result;
        }

        public bool SignalConnectedWithAcrEnabled(bool bWait)
        {
            FunctionTrace functionTrace =
                FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Like SignalConnected, except that the target is Connected_AcrPermanentListening, the
            // state in which a later incoming connection can be checked as an ACR reconnection.
            FsmEventSignalConnectedWithAcrEnabled evt = new FsmEventSignalConnectedWithAcrEnabled();
            _fsm.PostQueuedEvent(evt);
            bool result = false;
            if (bWait)
            {
                evt.ProcessIndicator.WaitOne(Timeout.Infinite);
                result = evt.Result;
            }
            else
            {
                result = true;
            }

            functionTrace.Exit("Result: {0}", result);
            return result;
        }

        public bool SignalDisconnected(bool bWait)
        {
            FunctionTrace functionTrace =
                FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // The handler only sets Result to true, and the state stays the same in every state
            // that registers this event.
            FsmEventSignalDisconnected evt = new FsmEventSignalDisconnected();
            _fsm.PostQueuedEvent(evt);
            bool result = false;
            if (bWait)
            {
                evt.ProcessIndicator.WaitOne(Timeout.Infinite);
                result = evt.Result;
            }
            else
            {
                result = true;
            }

            functionTrace.Exit("Result: {0}", result);
            return result;
        }

        /// <summary>
        /// Copies capMsi into an unmanaged buffer, lets the stack fill it through the ioctl, and
        /// copies it back only when the ioctl succeeds. On failure capMsi keeps whatever the caller
        /// passed in, for example an all-default struct.
        /// </summary>
        public static bool QueryMultiStreamCapabilities(IcaClientStack stack, ref CAP_MULTI_STREAM_ICA capMsi)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool result = false;

            using (UnmanagedBuffer outBufferStruct = UnmanagedBuffer.AllocCopy<CAP_MULTI_STREAM_ICA>(capMsi, MethodBase.GetCurrentMethod()))
            {
                result = stack.DeviceIoControl(Obrotro.Portica.ICA.Ioctl.IOCTL.ICA_STACK_GET_MSI_CAPABILTY_FLAGS, null, outBufferStruct);

                if (result)
                {
                    // Copies from offset 0 of the buffer back into the caller's struct.
                    outBufferStruct.ToStructure<CAP_MULTI_STREAM_ICA>(0, ref capMsi);
                }
            }

            functionTrace.Exit("Result: {0}", result);
            return result;
        }
        public bool IsMsiEnabled()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            IcaMiscellaneaAccessors accessor = new IcaMiscellaneaAccessors(LockSetting.CachedPolicy, CacheSetting.BypassCache);
            // Reads the policy on every call, with no caching.
            bool msiEnabled = accessor.MultiStreamPolicy;

            return msiEnabled;
        }


        /// <summary>
        /// Asks the current session's stack for its HDX Direct capability. A nonzero version means
        /// supported. The method returns false when there is no locked session item, no stack, or
        /// the ioctl fails.
        /// </summary>
        public bool IsHdxDirectSupported()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            CAP_HDXDIRECT capHdxDirect = new CAP_HDXDIRECT();
            using (UnmanagedBuffer outBufferStruct = UnmanagedBuffer.AllocCopy<CAP_HDXDIRECT>(capHdxDirect, MethodBase.GetCurrentMethod()))
            {
                if (outBufferStruct != null)
                {
                    // The session is locked through the shared container, so it cannot be replaced
                    // or disposed while its stack is queried.
                    using (LockedItem<IcaSession> lockedSession =
                       Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                    {
                        if (lockedSession != null)
                        {
                            IcaClientStack stack = lockedSession.Item.Stack;
                            if (stack != null)
                            {

                                if (stack.DeviceIoControl(Obrotro.Portica.ICA.Ioctl.IOCTL.ICA_STACK_GET_HDX_DIRECT_CAPABILTY_FLAGS, null, outBufferStruct))
                                {
                                    {
                                        outBufferStruct.ToStructure<CAP_HDXDIRECT>(0,ref capHdxDirect);
                                        functionTrace.Log(FunctionTraceLevel.Info, "capHdxDirect version {0}", capHdxDirect.version);
                                        // For example, a reported version 0 gives false, and 1 or
                                        // 2 give true.
                                        return capHdxDirect.version != 0;
                                    }
                                }
                                else
                                {
                                    functionTrace.Log(FunctionTraceLevel.Info, "ICA_STACK_GET_HDX_DIRECT_CAPABILTY_FLAGS Failed:");
                                    return false;
                                }
                            }
                            else
                            {
                                functionTrace.Log(FunctionTraceLevel.Info, "Failed to get icaClientStack");
                                return false;
                            }
                        }
                        else
                        {
                            functionTrace.Log(FunctionTraceLevel.Info, "Failed to get IcaSession item");
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Copies a STUN_USER_CONTEXT field by field into an unmanaged buffer, without padding, in
        /// this order: four pointers, StunGuid bytes, the policy byte, the version as Int32, eight
        /// zero bytes, privatePort as Int32, then the username bytes. With a 64-byte guid and a
        /// 512-byte username this is 32+64+1+4+8+4+512 = 625 bytes on 64-bit and 609 on 32-bit.
        /// CleanupStunManager must write the same layout.
        /// </summary>
        private void InitializeStunManager(StunManager.STUN_USER_CONTEXT UserCtx)
        {
            FunctionTrace functionTrace =
                FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            functionTrace.Log(FunctionTraceLevel.Info, "InitializeStunManager version {0}", UserCtx.version);

            try
            {
                // The buffer is sized by Marshal.SizeOf of the managed struct, while the writes
                // below follow the hand-built layout.
                using (UnmanagedBuffer inBuff = new UnmanagedBuffer(
                              (uint)Marshal.SizeOf(typeof(StunManager.STUN_USER_CONTEXT)),
                              MethodBase.GetCurrentMethod()))
                {

                    IntPtr IntPtr = inBuff.Address;
                    int NoOfBytes = 0;
                    // The pointer slots in order: listener stack handle, connection stack handle,
                    // disconnect event, cleanup-complete event. Native code fills the last two.
                    Marshal.WriteIntPtr(IntPtr, UserCtx.ListenerStackhandle);
                    IntPtr = IntPtr.Add(IntPtr, IntPtr.Size);
                    NoOfBytes += IntPtr.Size;
                    Marshal.WriteIntPtr(IntPtr, UserCtx.ConnectionStackhandle);
                    IntPtr = IntPtr.Add(IntPtr, IntPtr.Size);
                    NoOfBytes += IntPtr.Size;
                    Marshal.WriteIntPtr(IntPtr, UserCtx.DisconnectEvent);
                    IntPtr = IntPtr.Add(IntPtr, IntPtr.Size);
                    NoOfBytes += IntPtr.Size;
                    Marshal.WriteIntPtr(IntPtr, UserCtx.StunCleanupCompleteEvent);
                    IntPtr = IntPtr.Add(IntPtr, IntPtr.Size);
                    NoOfBytes += IntPtr.Size;

                    // Copies the whole StunGuid array, so its length decides where all the later
                    // fields land.
                    for (int i = 0; i < UserCtx.StunGuid.Length; i++)
                    {
                        Marshal.WriteByte(IntPtr, UserCtx.StunGuid[i]);
                        IntPtr = IntPtr.Add(IntPtr, 1);
                        NoOfBytes++;
                    }
                    // A single byte, written straight after the guid with no alignment.
                    Marshal.WriteByte(IntPtr, UserCtx.PolicyFlags);
                    IntPtr = IntPtr.Add(IntPtr, 1);
                    NoOfBytes++;

                    Marshal.WriteInt32(IntPtr, (int)UserCtx.version);
                    IntPtr = IntPtr.Add(IntPtr, 4);
                    NoOfBytes += 4;

                    // Writes eight zero bytes between the version and the private port.
                    Marshal.WriteInt64(IntPtr, (int)0);
                    IntPtr = IntPtr.Add(IntPtr, 8);
                    NoOfBytes += 8;
                    Marshal.WriteInt32(IntPtr, (int)UserCtx.privatePort);
                    IntPtr = IntPtr.Add(IntPtr, 4);
                    NoOfBytes += 4;

                    // Copies the whole username array. Both callers pass a 512-byte UTF-16 buffer.
                    for (int i = 0; i < UserCtx.username.Length; i++)
                    {
                        Marshal.WriteByte(IntPtr, UserCtx.username[i]);
                        IntPtr = IntPtr.Add(IntPtr, 1);
                        NoOfBytes++;
                    }


                    // Hands the packed buffer to the native STUN manager, which writes the two
                    // event handles back into it.
                    Obrotro.Portica.Interop.StunManager.InitStunManagerDll(inBuff.Address);

                    // Skips the two stack-handle slots to reach the disconnect-event slot that
                    // native code filled.
                    IntPtr = inBuff.Address;
                    IntPtr = IntPtr.Add(IntPtr, IntPtr.Size);
                    IntPtr = IntPtr.Add(IntPtr, IntPtr.Size);
                    UserCtx.DisconnectEvent = Marshal.ReadIntPtr(IntPtr);
                    IntPtr = IntPtr.Add(IntPtr, IntPtr.Size);
                    UserCtx.StunCleanupCompleteEvent = Marshal.ReadIntPtr(IntPtr);

                    // Stores the context, now including the returned event handles, so that
                    // CleanupStunManager can rebuild the same buffer later.
                    Obrotro.Portica.Interop.StunManager.UserContext = UserCtx;

                    functionTrace.Log(FunctionTraceLevel.Info, "DisconnectEvent: {0} StunCleanupCompleteEvent {1}",
                    Obrotro.Portica.Interop.StunManager.UserContext.DisconnectEvent,
                    Obrotro.Portica.Interop.StunManager.UserContext.StunCleanupCompleteEvent);
                    // NoOfBytes counts the bytes written, which can differ from the allocated
                    // buffer size.
                    functionTrace.Log(FunctionTraceLevel.Info, "Size of data buffer sent to InitStunManagerDll: {0}", NoOfBytes);
                }
            }
            catch (Exception e)
            {
                // Failures are logged and not passed on. The callers set HdxDirectTriggered
                // afterwards, whether or not this succeeded.
                functionTrace.Except(e);
            }
            functionTrace.Exit();
        }
        private void CleanupStunManager()
        {
            FunctionTrace functionTrace =
                FunctionTrace.Enter(MethodBase.GetCurrentMethod());



            // Uses the context saved by InitializeStunManager, including the event handles native
            // code returned, so cleanup refers to the same native objects.
            StunManager.STUN_USER_CONTEXT UserCtx = Obrotro.Portica.Interop.StunManager.UserContext;

            functionTrace.Log(FunctionTraceLevel.Info,
            "CleanupStunManagerDll version {0}", UserCtx.version);

            try
            {
                using (UnmanagedBuffer inBuff = new UnmanagedBuffer(
                       (uint)Marshal.SizeOf(typeof(StunManager.STUN_USER_CONTEXT)),
                       MethodBase.GetCurrentMethod()))
                {

                    // Rebuilds the exact byte layout used at initialization. A change to either
                    // method's layout must be made in both.
                    IntPtr IntPtr = inBuff.Address;
                    int NoOfBytes = 0;
                    Marshal.WriteIntPtr(IntPtr, UserCtx.ListenerStackhandle);
                    IntPtr = IntPtr.Add(IntPtr, IntPtr.Size);
                    NoOfBytes += IntPtr.Size;
                    Marshal.WriteIntPtr(IntPtr, UserCtx.ConnectionStackhandle);
                    IntPtr = IntPtr.Add(IntPtr, IntPtr.Size);
                    NoOfBytes += IntPtr.Size;
                    Marshal.WriteIntPtr(IntPtr, UserCtx.DisconnectEvent);
                    IntPtr = IntPtr.Add(IntPtr, IntPtr.Size);
                    NoOfBytes += IntPtr.Size;
                    Marshal.WriteIntPtr(IntPtr, UserCtx.StunCleanupCompleteEvent);
                    IntPtr = IntPtr.Add(IntPtr, IntPtr.Size);
                    NoOfBytes += IntPtr.Size;

                    for (int i = 0; i < UserCtx.StunGuid.Length; i++)
                    {
                        Marshal.WriteByte(IntPtr, UserCtx.StunGuid[i]);
                        IntPtr = IntPtr.Add(IntPtr, 1);
                        NoOfBytes++;
                    }
                    Marshal.WriteByte(IntPtr, UserCtx.PolicyFlags);
                    IntPtr = IntPtr.Add(IntPtr, 1);
                    NoOfBytes++;

                    Marshal.WriteInt32(IntPtr, (int)UserCtx.version);
                    IntPtr = IntPtr.Add(IntPtr, 4);
                    NoOfBytes += 4;

                    Marshal.WriteInt64(IntPtr, (int)0);
                    IntPtr = IntPtr.Add(IntPtr, 8);
                    NoOfBytes += 8;
                    Marshal.WriteInt32(IntPtr, (int)UserCtx.privatePort);
                    IntPtr = IntPtr.Add(IntPtr, 4);
                    NoOfBytes += 4;

                    for (int i = 0; i < UserCtx.username.Length; i++)
                    {
                        Marshal.WriteByte(IntPtr, UserCtx.username[i]);
                        IntPtr = IntPtr.Add(IntPtr, 1);
                        NoOfBytes++;
                    }


                    // Only the packed buffer is passed, and nothing is read back after cleanup.
                    Obrotro.Portica.Interop.StunManager.CleanupStunManagerDll(inBuff.Address);
                    functionTrace.Log(FunctionTraceLevel.Info, "Size of data buffer sent to CleanupStunManagerDll: {0}", NoOfBytes);
                }
            }
            catch (Exception e)
            {
                // Like initialization, cleanup failures are only logged.
                functionTrace.Except(e);
            }
        }

        public bool TriggerHDXDirect(uint version, string username)
        {
            FunctionTrace functionTrace =
                FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            functionTrace.Log(FunctionTraceLevel.Info,
            "TriggerHdxDirect version {0}", version);
            
            try
            {
                // The shared session is held locked for the whole call, so its stack cannot be
                // disposed while it is used.
                using (LockedItem<IcaSession> icaSessionItem =
                          Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {

                    // Without a locked session item the method returns false. This is the only
                    // path that returns false; exceptions are logged and end in true.
                    if (icaSessionItem != null)
                    {

                        IcaClientStack stack = icaSessionItem.Item.Stack;

                        if (stack != null)
                        {
                            // Version 1 runs the STUN start directly on the caller's thread.
                            // Version 2 queues it to the FSM, which also creates a dedicated HDX
                            // Direct listener. Any other version does nothing and still returns
                            // true.
                            if (version == 1)
                            {
                                StunManager.STUN_USER_CONTEXT UserCtx = new StunManager.STUN_USER_CONTEXT();
                                // Version 1 passes a zero-filled 64-byte StunGuid, while the
                                // version 2 FSM handler fills it from a new Guid.
                                byte[] stunGuid = new byte[64];
                                for (int i = 0; i < 64; i++)
                                {
                                    stunGuid[i] = 0;
                                }
                                UserCtx.StunGuid = stunGuid;

                                UserCtx.ConnectionStackhandle = stack.Handle;

                                // Version 1 has no listener of its own, so the listener handle is
                                // zero and only the connection stack is used.
                                UserCtx.PolicyFlags = StunPolicyTurnHelp;

                                UserCtx.version = version;
                                UserCtx.DisconnectEvent = IntPtr.Zero;
                                UserCtx.StunCleanupCompleteEvent = IntPtr.Zero;

                                UserCtx.ListenerStackhandle = IntPtr.Zero;

                                UserCtx.socket = 0;
                                byte[] buf = new byte[512];
                                // The username is encoded as UTF-16 into a 512-byte buffer.
                                // "user1" takes 10 bytes and the rest stays zero. A name over 256
                                // characters makes GetBytes throw ArgumentException, which the
                                // outer catch logs.
                                Encoding.Unicode.GetBytes(username, 0, username.Length, buf, 0);
                                UserCtx.username = buf;

                                // get SSL port number from the registry
                                using (var icawd = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\Terminal Server\Wds\icawd"))
                                {
                                    // SSLPort is read without checking SSLEnabled, unlike
                                    // SslListeningPort. When it is absent, privatePort stays 0.
                                    if (icawd != null)
                                    {
                                        object sslPort = icawd.GetValue("SSLPort");
                                        if (sslPort != null && icawd.GetValueKind("SSLPort") == RegistryValueKind.DWord)
                                        {
                                            int x = (int)sslPort;
                                            UserCtx.privatePort = x;
                                            functionTrace.Log(FunctionTraceLevel.Info, "SSL Port is set to {0}", x);
                                        }
                                        else
                                        {
                                            functionTrace.Log(FunctionTraceLevel.Info, "Failed to query regisrty to get SSL Port");
                                        }
                                    }
                                    else
                                    {
                                        functionTrace.Log(FunctionTraceLevel.Info,
                                            "Failed to query regisrty location System\\CurrentControlSet\\Control\\Terminal Server\\Wds\\icawd");
                                    }
                                }
                                InitializeStunManager(UserCtx);

                                // Lets KillDummyThread act from now on, even if
                                // InitializeStunManager logged a failure.
                                HdxDirectTriggered = true;
                            }
                            else if (version == 2)
                            {
                                // Queued without waiting. Only Connected and
                                // Connected_AcrPermanentListening handle SignalHdxDirect; other
                                // states take the default transition and nothing is created.
                                FsmEventSignalHdxDirect evt = new FsmEventSignalHdxDirect(stack.Handle, version, username);
                                functionTrace.Log(FunctionTraceLevel.Info, "StackHandle {0}", stack.Handle);
                                _fsm.PostQueuedEvent(evt);
                            }
                        }

                    }
                    else
                    {
                        functionTrace.Log(FunctionTraceLevel.Info, "IcaSession Stack is null");
                        functionTrace.Exit();
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                functionTrace.Except(e);
            }
            functionTrace.Exit();
            
            return true;
        }

        /// <summary>
        /// Rebuilds the whole listener set from current policy. In order it creates the main TCP
        /// listener (unless access is localhost-only), the CGP, WebSockets and MSI listeners, and
        /// the SSL listener. All of them share one config, each overwriting PD 0's port and driver
        /// names, so the TCP listener must come first while the port still holds the ICA listener
        /// port from CreateConfig. The method returns true when the TCP listener exists, or when
        /// access is localhost-only and the CGP or SSL listener exists.
        /// </summary>
        protected bool CreateIcaListeners()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool result = false;
            bool tcpListenerCreated = false;
            bool cgpListenerCreated = false;
            bool localhostOnly = false;

            lock (_lock)
            {
                // DestroyIcaListeners acts only on the FSM thread. The FSM handlers that call this
                // method run there, so the old listeners are disposed before the list is replaced.
                if (_icaListeners != null && _icaListeners.Count != 0)
                {
                    functionTrace.Log("{0} already existing Icalistener(s) need to be destroyed first", _icaListeners.Count);
                    DestroyIcaListeners();
                }

                bool cgpEnabled = false;
                int cgpPort = 0;
                bool wsEnabled = false;
                int wsPort = 0;
                uint sslPort = 0;

                IcaMiscellaneaAccessors accessor = new IcaMiscellaneaAccessors(LockSetting.CachedPolicy, CacheSetting.BypassCache);

                // The CGP port is read only when session reliability is accepted. When it is not,
                // the port stays 0 and no CGP listener is made.
                cgpEnabled = accessor.AcceptSessionReliabilityConnections;
                if (cgpEnabled)
                {
                    cgpPort = accessor.SessionReliabilityPort;
                    functionTrace.Log("AcceptSessionReliabilityConnections is enabled on Port {0}", cgpPort);
                }

                wsEnabled = accessor.AcceptWebSocketsConnections;
                if (wsEnabled)
                {
                    wsPort = accessor.WebSocketsPort;
                    functionTrace.Log("AcceptWebSocketsConnections is enabled on Port {0}", wsPort);
                }

                List<int> msiPortList = new List<int>();
                // MSI ports are parsed only when session reliability is enabled, and MSI listeners
                // additionally require a CGP listener that was actually created.
                if (cgpEnabled)
                {
                    ParseMultiPortIcaPolicy(accessor.MultiPortPolicy, out msiPortList);
                }

                _icaListeners = new List<IcaListener>();

                // One config object serves every listener below. Each block overwrites PD 0's port
                // and its driver name and DLL before calling CreateListener.
                WSCONFIGW config = CreateConfig();
                IcaListener ts = null;
                bool RunningOnXenClient = false;

                // When localhost-only access is set, the TCP listener is skipped. The second flag
                // in the condition below is fixed at false here, so localhostOnly alone decides.
                localhostOnly = new WinstationAccessors(
                                        LockSetting.CachedPolicy,
                                        CacheSetting.BypassCache).LocalhostOnlyAccess;

                functionTrace.Log(FunctionTraceLevel.Info, "LocalhostOnlyAccess: {0} RunningOnXenClient: {1}",
                    localhostOnly, RunningOnXenClient);
                //The value of the LocalhostOnly registry key is handled below: when true, the ICA TCP listener is not created.
                //The OS will take care of enforcing localhost only access for the two additional listeners (CGP and SSL listeners).
                if ((!localhostOnly) | (RunningOnXenClient)) {
                    //create main ICA-TCP type listener
                    ts = new IcaListener();
                    // Overrides the whitelisted PD name and DLL with TdIca. The port still holds
                    // the ICA listener port from CreateConfig.
                    config.Pd[0].Create.PdName = "TdIca";
                    config.Pd[0].Create.PdDll = "TdIca";
                    // Only the main TCP listener gets WaitConnnectionAborted as its extra
                    // callback. The other listeners pass no such callback.
                    result = ts.CreateListener(config, ProcessAcceptMainConnection, _icaListenersStartEvent, false, WaitConnnectionAborted);
                    if (result)
                    {
                        functionTrace.Log("Succeeded to create ICA listener");
                        _icaListeners.Add(ts);
                        tcpListenerCreated = true;
                    }
                    else
                    {
                        functionTrace.Log(FunctionTraceLevel.Error, "Failed to create ICA listener");
                    }
                }

                // Requires both the enable flag and a nonzero port. An enabled policy with port 0
                // creates nothing.
                if (cgpEnabled && cgpPort != 0) 
                {
                    //create additional ICA-CGP type listener
                    ts = new IcaListener();
                    config.Pd[0].Create.PortNumber = (uint)cgpPort;
                    config.Pd[0].Create.PdName = "TdIca";
                    config.Pd[0].Create.PdDll = "TdIca";
                    result = ts.CreateListener(config, ProcessAcceptMainConnection, _icaListenersStartEvent, false);
                    if (result)
                    {
                        functionTrace.Log("Succeeded to create CGP Listener with port: {0}",cgpPort);
                        _icaListeners.Add(ts);
                        // Recorded for the localhost-only success rule at the end, together with
                        // the SSL listener.
                        cgpListenerCreated = true;
                    }
                    else
                    {
                        functionTrace.Log(FunctionTraceLevel.Error, "Failed to create CGP Listener with port: {0}", cgpPort);
                    }

                }

                // Same pattern as the CGP listener, using the WebSockets port. A WebSockets
                // listener does not count toward the success rule.
                if (wsEnabled && wsPort != 0)
                {
                    //create additional ICA-WEBSOCKET type listener
                    ts = new IcaListener();
                    config.Pd[0].Create.PortNumber = (uint)wsPort;
                    config.Pd[0].Create.PdName = "TdIca";
                    config.Pd[0].Create.PdDll = "TdIca";
                    result = ts.CreateListener(config, ProcessAcceptMainConnection, _icaListenersStartEvent, false);
                    if (result)
                    {
                        functionTrace.Log("Succeeded to create WebSockets Listener with port: {0}", wsPort);
                        _icaListeners.Add(ts);
                    }
                    else
                    {
                        functionTrace.Log(FunctionTraceLevel.Error, "Failed to create WebSockets Listener with port: {0}", wsPort);
                    }

                }

                // MSI listeners are created only when a CGP listener exists and no MSI port equals
                // the ICA or CGP port. For example, ports 3000 and 3001 with CGP on 4000 give two
                // MSI listeners. If the list contains 4000, none is created and an event-log error
                // is written.
                if (msiPortList.Count > 0)
                {
                    if (cgpListenerCreated)
                    {
                        if (!(msiPortList.Contains(accessor.IcaListenerPortNumber) || msiPortList.Contains(cgpPort)))
                        {
                            foreach (int msiPort in msiPortList)
                            {
                                //create additional ICA-MSI type listener
                                ts = new IcaListener();
                                config.Pd[0].Create.PortNumber = (uint)msiPort;
                                config.Pd[0].Create.PdName = "TdIca";
                                config.Pd[0].Create.PdDll = "TdIca";

                                // MSI listeners route accepts to ProcessAcceptMsiConnnection and
                                // pass true as the last argument, unlike every main listener.
                                result = ts.CreateListener(config, ProcessAcceptMsiConnnection, _icaListenersStartEvent, true);
                                if (result)
                                {
                                    functionTrace.Log("Succeeded to create MultiStream ICA Listener with port: {0}", msiPort);
                                    _icaListeners.Add(ts);
                                }
                                else
                                {
                                    functionTrace.Log(FunctionTraceLevel.Error, "Failed to create MultiStream ICA Listener with port: {0}", msiPort);
                                }
                            }
                        }
                        else
                        {
                            EventLog.ObrotroProvider.EventWriteErrorMsiPortPolicyContainsDuplicatePorts("");
                        }
                    }
                }

                // only add SSL listener if SSL enabled
                sslPort = SslListeningPort;
                // A nonzero port only when the registry enables SSL. See SslListeningPort.
                if (sslPort != 0)
                {
                    ts = new IcaListener();
                    config.Pd[0].Create.PortNumber = sslPort;
                    config.Pd[0].Create.PdName = "TdIca";
                    config.Pd[0].Create.PdDll = "TdIca";
                    result = ts.CreateListener(config, ProcessAcceptMainConnection, _icaListenersStartEvent, false);
                    if (result)
                    {
                        functionTrace.Log("Succeeded to create SSL Listener with port: {0}", sslPort);
                        _icaListeners.Add(ts);
                        // A created SSL listener also sets cgpListenerCreated, so under
                        // localhost-only access it satisfies the final success check.
                        cgpListenerCreated = true;
                    }
                    else
                    {
                        functionTrace.Log(FunctionTraceLevel.Error, "Failed to create SSL Listener with port: {0}", sslPort);
                    }
                }
            }

            // Success is forced true when the TCP listener exists, or when access is
            // localhost-only and a CGP or SSL listener exists. Otherwise result keeps the value of
            // the last CreateListener attempted.
            if (((localhostOnly) && (cgpListenerCreated)) || (tcpListenerCreated))
            {
                result = true;
            }

            functionTrace.Exit("Result: {0}", result);
            return result;
        }

        protected void CancelListeners()
        {
            FunctionTrace functionTrace =
                FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Callable from any thread. The lock only protects enumeration, and the listeners
            // remain in the list until DestroyIcaListeners disposes them.
            lock (_lock)
            {
                if (_icaListeners != null)
                {
                    foreach (IcaListener ts in _icaListeners)
                    {
                        // Cancelling ends pending accepts. Shutdown, StopListeners, the timer
                        // callbacks and the restart handler all call this before the listeners are
                        // destroyed.
                        ts.CancelListen();
                    }
                }
            }

            functionTrace.Exit();
        }

        public void CleanupHdxDirect()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Reads the saved STUN context, then delegates to CleanupStunManager. It should follow
            // an HDX Direct start, because the context comes from InitializeStunManager.
            StunManager.STUN_USER_CONTEXT UserCtx = Obrotro.Portica.Interop.StunManager.UserContext;

            functionTrace.Log(FunctionTraceLevel.Info, 
            "Cleaning up StunManager");

            CleanupStunManager();
        }

        protected bool DestroyIcaListeners()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool result = false;

            // Only the FSM thread may dispose the listeners. Any other caller gets false and
            // nothing is touched, and after Shutdown every caller gets false.
            if (_fsmThreadId == Thread.CurrentThread.ManagedThreadId)
            {
                if (_icaListeners != null)
                {
                    foreach (IcaListener ts in _icaListeners)
                    {
                        ts.Dispose();
                    }
                    // Setting the list to null marks it as gone. CreateIcaListeners builds a fresh
                    // list, and the HDX Direct handler creates an empty one if needed.
                    _icaListeners = null;
                }

                if (_listenerStack != null)
                {
                    _listenerStack.Dispose();
                    _listenerStack = null;
                }
                if (_listenerConnection != null)
                {
                    _listenerConnection.Dispose();
                    _listenerConnection = null;
                }
                result = true;
            }
            else
            {
                functionTrace.Log(FunctionTraceLevel.Error,
                    "Invalid calling thread: current thread ID: {0} expected FSM thread ID: {1}",
                    Thread.CurrentThread.ManagedThreadId,
                    _fsmThreadId);
            }

            functionTrace.Exit("Result: {0}", result);
            return result;
        }

        /// <summary>
        /// Assembles a WSCONFIGW from four freshly read policy accessors: winstation, WD settings,
        /// session parameters and ICA miscellanea. It fills only PD 0 of the allocated PD array. WD
        /// and PD DLL names outside the whitelist are blanked. Each call rereads policy, so two
        /// calls can differ after a policy change.
        /// </summary>
        private WSCONFIGW CreateConfig()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            functionTrace.Log("Attempting to obtain AD policy settings");

            WDSettingsAccessors wdSettings =
                new WDSettingsAccessors(LockSetting.CachedPolicy,
                                        CacheSetting.BypassCache);

            WinstationAccessors wsConfig =
                new WinstationAccessors(LockSetting.CachedPolicy,
                                        CacheSetting.BypassCache);

            PicaSessionParametersAccessors accessorConfiguration =
                new PicaSessionParametersAccessors(
                    LockSetting.CachedPolicy,
                    CacheSetting.BypassCache);

            IcaMiscellaneaAccessors icaMisc =
                new IcaMiscellaneaAccessors(LockSetting.CachedPolicy,
                                        CacheSetting.BypassCache);

            WSCONFIGW result = new WSCONFIGW();

            // Allocates the full PD array and the OEM id buffer so the struct has the fixed sizes
            // the native side expects, even though only Pd[0] is filled.
            result.Pd = new PDCONFIGW[NativeConstants.MAX_PDCONFIG];
            result.Config.OEMId.id = new char[NativeConstants.OEMID_LENGTH];
            UInt32 fBandWidthReducerOverrideMask = 0;
            UInt32 enableTDForTDIcaBitmap = 0;
            bool imeFileRemap = false;
            bool modifyUnicodeKeyboard = false;
            bool congestionMonitoring = false;

            if (wsConfig.WsConfigEnable)
            {
                // Left at 0 unless the winstation is enabled in policy.
                result.Create.fEnableWinStation = 1;
            }

            result.Create.MaxInstanceCount = (UInt32)wsConfig.WsConfigCount;

            result.Wd.WdName = wdSettings.WDName;
            result.Wd.WdDLL = wdSettings.WdDLL;
            result.Wd.WdFlag = (UInt32)wdSettings.WdFlag;
            result.Wd.WdInputBufferLength = (UInt32)accessorConfiguration.WdInputBufferLength;
            result.Wd.WdPrefix = wdSettings.WdPrefix;
            result.Wd.FarmName = accessorConfiguration.FarmName;

            functionTrace.Log("config.Create.fEnableWinStation = {0}", result.Create.fEnableWinStation);
            functionTrace.Log("config.Create.MaxInstanceCount = {0}", result.Create.MaxInstanceCount);
            functionTrace.Log("config.Wd.WdName = {0}", result.Wd.WdName);
            functionTrace.Log("config.Wd.WdDLL = {0}", result.Wd.WdDLL);
            functionTrace.Log("config.Wd.WdFlag = {0}", result.Wd.WdFlag);
            functionTrace.Log("config.Wd.WdInputBufferLength = {0}", result.Wd.WdInputBufferLength);
            functionTrace.Log("config.Wd.WdPrefix = {0}", result.Wd.WdPrefix);
            functionTrace.Log("config.Wd.FarmName = {0}", result.Wd.FarmName);
            // driver whitelist for WDs
            string uCaseDriver = result.Wd.WdDLL.ToUpper(CultureInfo.InvariantCulture);
            // Both the hash key and the stored name must match. "WdIca" upper-cases to "WDICA" and
            // passes, while "WdIca.dll" does not and becomes an empty string.
            if (_driverNamesWlHashtable.ContainsKey(uCaseDriver.GetHashCode()) &&
              _driverNamesWlHashtable[uCaseDriver.GetHashCode()] == uCaseDriver)
            {
                functionTrace.Log("WdDLL '{0}': found in driver whitelist", uCaseDriver);
            }
            else
            {
                functionTrace.Log(FunctionTraceLevel.Error,
                    "WdDLL '{0}': not found in driver whitelist", uCaseDriver);
                result.Wd.WdDLL = "";
            }
            // Remapping Japanese-style IMEs to 100-series keyboard file
            imeFileRemap = wdSettings.IMEFileRemap;
            // Policy booleans become 1 here; otherwise the field keeps its default of 0.
            if (imeFileRemap)
                result.Wd.IMEFileRemap = 1;

            // Use Unicode code points to modify keyboard instead of using input locale id
            modifyUnicodeKeyboard = wdSettings.ModifyUnicodeKeyboard;
            if (modifyUnicodeKeyboard)
                result.Wd.ModifyUnicodeKeyboard = 1;

            result.Wd.UnicodeInjectionFlag = (UInt32)wdSettings.UnicodeInjectionFlags;
            result.Wd.CookieMaxSize = (UInt32)wdSettings.CookieMaxSize;

            functionTrace.Log("imeFileRemap = {0}, config.Wd.IMEFileRemap = {1}",
                imeFileRemap, result.Wd.IMEFileRemap);
            functionTrace.Log("modifyUnicode = {0}, config.Wd.ModifyUnicodeKeyboard = {1}",
                modifyUnicodeKeyboard, result.Wd.ModifyUnicodeKeyboard);
            functionTrace.Log("config.Wd.UnicodeInjectionFlag = {0}",
                result.Wd.UnicodeInjectionFlag);
            functionTrace.Log("config.Wd.CookieMaxSize = {0}",
                result.Wd.CookieMaxSize);

            result.Wd.CookieQueryTimeout = (UInt32)wdSettings.CookieQueryTimeout;
            result.Wd.MaxLargeLVBMemSize = (UInt32)wdSettings.MaxLargeLVBMemSize;
            result.Wd.MaxLargeLVBMemNum = (UInt32)wdSettings.MaxLargeLVBMemNum;
            // MaxServerLVB is forced to 0 whatever the policy contains.
            result.Wd.MaxServerLVB = 0;
            fBandWidthReducerOverrideMask = (UInt32)wdSettings.ReducerOverrideMask;

            functionTrace.Log("config.Wd.CookieQueryTimeout = {0}",
                result.Wd.CookieQueryTimeout);
            functionTrace.Log("config.Wd.MaxLargeLVBMemSize = {0}",
                result.Wd.MaxLargeLVBMemSize);
            functionTrace.Log("config.Wd.MaxLargeLVBMemNum = {0}",
                result.Wd.MaxLargeLVBMemNum);
            functionTrace.Log("config.Wd.MaxServerLVB = {0}",
                result.Wd.MaxServerLVB);
            functionTrace.Log("ReducerOverrideMask = {0}",
                fBandWidthReducerOverrideMask);

            // Truncated to 16 bits, so a mask of 0x1FFFF becomes 0xFFFF.
            result.Wd.ReducerOverrideMask = (UInt16)fBandWidthReducerOverrideMask;
            result.Wd.ThinWireFlags = 0; // DEPRECATED: thinwire no longer supported as VD

            // convert each channel to a string
            string priorityString = "";
            // Each entry is followed by a NUL character. Trim only strips white space, and NUL is
            // not white space, so {"a","b"} becomes "a\0b\0", keeping the trailing NUL.
            string[] priorityList = wdSettings.VirtualChannelPriority;
            foreach (string s in priorityList)
            {
                priorityString += s + "\0";
            }
            result.Wd.Priority = priorityString.Trim(); ;

            // convert each channel to a string
            string bufferingString = "";
            // Same NUL-separated packing as Priority.
            string[] bufferingList = wdSettings.VirtualChannelBuffering;
            foreach (string s in bufferingList)
            {
                bufferingString += s + "\0";
            }
            result.Wd.Buffering = bufferingString.Trim();
            result.Wd.TWFlowCtrlTimeout = (UInt32)wdSettings.TWFlowCtrlTimeout;
            result.Wd.CDMFlowCtrlTimeout = (UInt32)wdSettings.CDMFlowCtrlTimeout;

            functionTrace.Log("config.Wd.ThinWireFlags (deprecated) = {0}",
                result.Wd.ThinWireFlags);
            functionTrace.Log("config.Wd.Priority = {0}",
                result.Wd.Priority);
            functionTrace.Log("config.Wd.Buffering = {0}",
                result.Wd.Buffering);
            functionTrace.Log("config.Wd.TWFlowCtrlTimeout = {0}",
                result.Wd.TWFlowCtrlTimeout);
            functionTrace.Log("config.Wd.CDMFlowCtrlTimeout = {0}",
                result.Wd.CDMFlowCtrlTimeout);


            result.Wd.CPMFlowCtrlTimeout = (UInt32)wdSettings.CPMFlowCtrlTimeout;

            // convert each channel to a string
            string bandWidthCapString = "";
            // Same NUL-separated packing, for per-channel bandwidth caps.
            string[] bandWidthCapList = wdSettings.VirtualChannelBandwidthCap;
            foreach (string s in bandWidthCapList)
            {
                bandWidthCapString += s + "\0";
            }
            result.Wd.Bandwidth = bandWidthCapString.Trim();
            result.Wd.SessionBandwidthCap = (UInt32)wdSettings.SessionBandwidthCap;
            result.Wd.LineLoadingPercent = (UInt32)wdSettings.LineLoadingPercent;
            result.Wd.MaxICAPacketLength = (UInt32)wdSettings.MaxICAPacketLength;

            functionTrace.Log("config.Wd.CPMFlowCtrlTimeout = {0}",
                result.Wd.CPMFlowCtrlTimeout);
            functionTrace.Log("config.Wd.Bandwidth = {0}",
                result.Wd.Bandwidth);
            functionTrace.Log("config.Wd.SessionBandwidthCap = {0}",
                result.Wd.SessionBandwidthCap);
            functionTrace.Log("config.Wd.LineLoadingPercent = {0}",
                result.Wd.LineLoadingPercent);
            functionTrace.Log("config.Wd.MaxICAPacketLength = {0}",
                result.Wd.MaxICAPacketLength);

            congestionMonitoring = wdSettings.CongestionMonitoring;
            if (congestionMonitoring)
                result.Wd.CongestionMonitoring = 1;

            result.Wd.V3MediumThresholdKbitsPerSec = (UInt32)wdSettings.V3MediumThresholdKbitsPerSec;
            result.Wd.V3HeavyThresholdKbitsPerSec =
                (UInt32)wdSettings.V3HeavyThresholdKbitsPerSec;
            result.Wd.ActiveLatencyPeriodInSeconds =
                (UInt32)wdSettings.ActiveLatencyPeriodInSeconds;
            result.Wd.DriveOptimizeDisable = (UInt32)wdSettings.DriveOptimizeDisable;

            functionTrace.Log("congestionMonitoring = {0}, config.Wd.CongestionMonitoring = {1}",
                congestionMonitoring, result.Wd.CongestionMonitoring);
            functionTrace.Log("config.Wd.V3MediumThresholdKbitsPerSec = {0}",
                result.Wd.V3MediumThresholdKbitsPerSec);
            functionTrace.Log("config.Wd.V3HeavyThresholdKbitsPerSec = {0}",
                result.Wd.V3HeavyThresholdKbitsPerSec);
            functionTrace.Log("config.Wd.ActiveLatencyPeriodInSeconds = {0}",
                result.Wd.ActiveLatencyPeriodInSeconds);
            functionTrace.Log("config.Wd.DriveOptimizeDisable = {0}",
                result.Wd.DriveOptimizeDisable);


            result.Wd.DirectoryCachingTimeoutInMs = (UInt32)wdSettings.DirectoryCachingTimeoutInMs;
            result.Wd.StartThreshold = (UInt32)wdSettings.MouseClickStartThreshold;
            result.Wd.StopThreshold = (UInt32)wdSettings.MouseClickStopThreshold;
            result.Wd.EnableMouseFeedback = (UInt32)wdSettings.EnableMouseFeedback;
            result.Wd.CredentialsQueryTimeout = (UInt32)wdSettings.CredentialsQueryTimeout;

            functionTrace.Log("config.Wd.DirectoryCachingTimeoutInMs = {0}",
                result.Wd.DirectoryCachingTimeoutInMs);
            functionTrace.Log("config.Wd.StartThreshold = {0}",
                result.Wd.StartThreshold);
            functionTrace.Log("config.Wd.StopThreshold  = {0}",
                result.Wd.StopThreshold);
            functionTrace.Log("config.Wd.EnableMouseFeedback = {0}",
                result.Wd.EnableMouseFeedback);
            functionTrace.Log("config.Wd.CredentialsQueryTimeout = {0}",
                result.Wd.CredentialsQueryTimeout);

            // PD config params

            UInt32 sdClass = (UInt32)wdSettings.PicaTdTcpPdClass;
            // The SD class number from policy is cast directly to the SDCLASS enum, with no range
            // check.
            result.Pd[0].Create.SdClass = (SDCLASS)sdClass;
            result.Pd[0].Create.PdName = wdSettings.PicaTdTcpPdName;
            result.Pd[0].Create.PdDll = wdSettings.PicaTdTcpPdDLL;
            result.Pd[0].Create.PdFlag = (UInt32)wdSettings.PicaTdTcpPdFlag;
            functionTrace.Log("config.Pd[0].Create.SdClass = {0}",
                result.Pd[0].Create.SdClass);
            functionTrace.Log("config.Pd[0].Create.PdName = {0}",
                result.Pd[0].Create.PdName);
            functionTrace.Log("config.Pd[0].Create.PdDll = {0}",
                result.Pd[0].Create.PdDll);
            functionTrace.Log("config.Pd[0].Create.PdFlag = {0}",
                result.Pd[0].Create.PdFlag);


            result.Pd[0].Create.OutBufLength = (UInt32)wsConfig.WsConfigOutputBufferLength;
            result.Pd[0].Create.OutBufCount = (UInt32)wsConfig.WsConfigOutputBufferCount;
            result.Pd[0].Create.OutBufDelay = (UInt32)wsConfig.WsConfigOutputBufferDelay;
            result.Pd[0].Create.InteractiveDelay = (UInt32)wsConfig.WsConfigInteractiveDelay;
            // Defaults the PD port to the ICA listener port. CreateIcaListeners builds its TCP
            // listener before overwriting this field.
            result.Pd[0].Create.PortNumber = (UInt32)icaMisc.IcaListenerPortNumber;

            functionTrace.Log("config.Pd[0].Create.OutBufLength = {0}",
                result.Pd[0].Create.OutBufLength);
            functionTrace.Log("config.Pd[0].Create.OutBufCount = {0}",
                result.Pd[0].Create.OutBufCount);
            functionTrace.Log("config.Pd[0].Create.OutBufDelay = {0}",
                result.Pd[0].Create.OutBufDelay);
            functionTrace.Log("config.Pd[0].Create.InteractiveDelay = {0}",
                result.Pd[0].Create.InteractiveDelay);
            functionTrace.Log("config.Pd[0].Create.PortNumber = {0}",
                result.Pd[0].Create.PortNumber);

            // Same whitelist check as for WdDLL. "TdIca" upper-cases to the listed "TDICA".
            uCaseDriver = result.Pd[0].Create.PdDll.ToUpper(CultureInfo.InvariantCulture);
            if (_driverNamesWlHashtable.ContainsKey(uCaseDriver.GetHashCode()) &&
                 _driverNamesWlHashtable[uCaseDriver.GetHashCode()] == uCaseDriver)
            {
                functionTrace.Log("PdDll {0}: found in driver whitelist", uCaseDriver);
            }
            else
            {
                functionTrace.Log(FunctionTraceLevel.Error,
                    "PdDll {0}: not found in driver whitelist", uCaseDriver);
                result.Pd[0].Create.PdDll = "";
            }

            functionTrace.Exit();
            return result;
        }
        /// <summary>
        /// Parses the multi-port policy into a list of port numbers. Entries are separated by ';',
        /// and only the first comma-separated field of each entry is used. For example "3000,x;
        /// 3001,y;" gives [3000, 3001] and "abc,1" is logged and skipped. Any int is accepted, with
        /// no port range check.
        /// </summary>
        protected void ParseMultiPortIcaPolicy(string multiPortPolicy, out List<int> multiPortList)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            multiPortList = new List<int>();
            functionTrace.Log("MultiPort policy : '{0}'", multiPortPolicy);

            // An empty policy returns an empty list without splitting.
            if (multiPortPolicy.Length == 0)
            {
                functionTrace.Log("Empty multiPortPolicy string => return empty multiPortList");
                return;
            }

            // TrimEnd removes all trailing semicolons, so "3000,0;;" produces one entry and not
            // empty trailing ones.
            string[] portArray = multiPortPolicy.TrimEnd(';').Split(';');
            try
            {
                if ((portArray != null) && (portArray.Length > 0))
                {
                    foreach (var s in portArray)
                    {
                        // Each entry is trimmed, so spaces after a ';' do not break parsing. A
                        // blank entry between two semicolons is logged and skipped.
                        string portConfig = s.Trim();
                        if (portConfig.Length > 0)
                        {
                            string[] pArray = portConfig.Split(',');
                            if ((pArray != null) && (pArray.Length > 0))
                            {
                                string p1 = pArray[0].Trim();
                                int p = -1;

                                // TryParse keeps a bad field from aborting the remaining entries.
                                if (int.TryParse(p1, out p))
                                {
                                    functionTrace.Log("MultiPort: successfully configured port number: '{0}'", p1);
                                    multiPortList.Add(p);
                                }
                                else // parse failed
                                {
                                    functionTrace.Log(FunctionTraceLevel.Error, "MultiPort: invalid port number string: '{0}'", p1);
                                }
                            }
                            else // string is null or empty
                            {
                                functionTrace.Log(FunctionTraceLevel.Error, "MultiPort: port string is null or empty");
                            }
                        }
                        else
                        {
                            functionTrace.Log(FunctionTraceLevel.Error, "MultiPort: port config is empty");
                        }
                    } // end foreach (var s in portArray)
                }
                else // portArray is null or empty
                {
                    functionTrace.Log(FunctionTraceLevel.Error, "MultiPort: policy is empty or policy parsing failed");
                }
            }
            catch (Exception e)
            {
                // Any unexpected exception ends parsing, and the ports collected so far stay in
                // the list.
                functionTrace.Log(FunctionTraceLevel.Error, "MultiPort: policy parsing failed due to exception: '{0}'", e.ToString());
                functionTrace.Except(e); // log exception and ignore...
            }

            functionTrace.Exit();
        }
        /// <summary>
        /// Decides the Secure HDX mode. A ForceSecureHDX registry value, when present, wins over
        /// policy. Values equal to Disabled, Allowed or Required map directly, and any other number
        /// maps to Disabled. Without the value, the SecureHDX policy is cast to the enum unchecked.
        /// An exception is logged and returns whatever had been decided so far, Disabled by
        /// default.
        /// </summary>
        public static SecureHDXEnum GetSecureHDXMode() {
            FunctionTrace functionTrace =
                FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            functionTrace.Log("Entry");
            SecureHDXEnum retVal = SecureHDXEnum.SECURE_HDX_DISABLED;
            int overrideRegValue = 0;
            bool regOverrideExists = false;
            try {
                RegistryKey SecureHDXKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server\Wds\icawd\SecureHDX");
                if (SecureHDXKey != null) {
                    functionTrace.Log(
                    @"SYSTEM\CurrentControlSet\Control\Terminal Server\Wds\icawd\SecureHDX  subkey opened");

                    object forceSecureHDX = SecureHDXKey.GetValue("ForceSecureHDX");
                    if (forceSecureHDX != null) {
                        // Once the value exists, policy is skipped. This holds even for an invalid
                        // value, which is treated as Disabled.
                        regOverrideExists = true;
                        functionTrace.Log(
                        @"ForceSecureHDX value found !");

                        // Convert.ToInt32 also accepts a numeric string such as "2". A non-numeric
                        // string throws, and the catch returns the Disabled default without
                        // consulting policy.
                        overrideRegValue = Convert.ToInt32(forceSecureHDX);
                        if (overrideRegValue == (int)SecureHDXEnum.SECURE_HDX_DISABLED) {
                            retVal = SecureHDXEnum.SECURE_HDX_DISABLED;
                            functionTrace.Log(
                            @"ForceSecureHDX registry value is set to Disabled");
                        }
                        else if (overrideRegValue == (int)SecureHDXEnum.SECURE_HDX_ALLOWED) {
                            retVal = SecureHDXEnum.SECURE_HDX_ALLOWED;
                            functionTrace.Log(
                            @"ForceSecureHDX registry value is set to Enabled");
                        }
                        else if (overrideRegValue == (int)SecureHDXEnum.SECURE_HDX_REQUIRED) {
                            retVal = SecureHDXEnum.SECURE_HDX_REQUIRED;
                            functionTrace.Log(
                            @"ForceSecureHDX registry value is set to Direct Connections Only");
                        }
                        else {
                            retVal = SecureHDXEnum.SECURE_HDX_DISABLED;
                            functionTrace.Log(
                            @"ForceSecureHDX registry value is invalid. Treating it as Disabled");
                        }
                    }
                    SecureHDXKey.Close();
                }

                if (!regOverrideExists) {
                    functionTrace.Log(
                    @"ForceSecureHDX registry value not found -- checking SecureHDX policy");

                    IcaMiscellaneaAccessors icaPolicyAccessor = new
                        IcaMiscellaneaAccessors(LockSetting.CachedPolicy, CacheSetting.BypassCache);

                    // The policy integer is cast to the enum without validation.
                    retVal = (SecureHDXEnum)icaPolicyAccessor.SecureHDX;

                    functionTrace.Log(
                    @"IcaPolicyAccessor.SecureHDX = {0}", retVal);
                }
            }
            catch (Exception e) {
                functionTrace.Log(
                @"Exception occured :  {0} Details :  {1}",e.ToString(), e.Message);
            }

            return retVal;
        }

        public static bool IsSecureHDXEnabled() {
            FunctionTrace functionTrace =
                FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            functionTrace.Log("Entry");
            SecureHDXEnum mode = GetSecureHDXMode();

            // Allowed and Required both count as enabled, and only Disabled or an unknown value
            // gives false.
            return (mode == SecureHDXEnum.SECURE_HDX_ALLOWED || mode == SecureHDXEnum.SECURE_HDX_REQUIRED);
        }
        /// <summary>
        /// Returns the whole seconds from the first timestamp to the second, positive when the
        /// second is later. Two values in the format yyyy-MM-dd'T'HH:mm:ss'Z' one minute apart,
        /// with the second later, give 60. The 'Z' is matched as literal text and both values are
        /// compared as parsed, without time-zone conversion. Either value failing to parse throws.
        /// </summary>
        public static int CompareTimestamps(string wCreationTime1, string wCreationTime2) {
            FunctionTrace functionTrace =
                FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            DateTime date1, date2;
            if (!DateTime.TryParseExact(wCreationTime1, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.None, out date1)
                || !DateTime.TryParseExact(wCreationTime2, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.None, out date2))
                throw new Exception("Time conversion failed");
            functionTrace.Log("Date1 = {0}, Date2 = {1}",date1.ToString(), date2.ToString());
            functionTrace.Log("Seconds difference = {0}", (int)(date2 - date1).TotalSeconds);
            return (int)(date2 - date1).TotalSeconds;
        }
        public static string GetLatestShieldKeyName()
        {
            FunctionTrace functionTrace =
                FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            string latestShieldKeyName = string.Empty;

            int errorCode = 0;
            RegistryKey keyRef = null;

            try
            {
                // Reads the key references from the HKEY_USERS hive, where each subkey names one
                // stored private key.
                string keyRefString = @"S-1-5-19\SOFTWARE\ObrotroShield\ShieldKsmStorage\CurrentEntity\PrivateKeyRefs";
                keyRef = Microsoft.Win32.Registry.Users.OpenSubKey(keyRefString, false);

                if (keyRef == null)
                {
                    throw new System.Exception(string.Format("Unable to open SHIELD key registry reference, error {0}", errorCode));
                }

                int keyCount = keyRef.SubKeyCount;
                string[] subKeyNames = keyRef.GetSubKeyNames();
                // The first subkey is the default answer. With no subkeys, indexing throws, and
                // the catch wraps that exception with a message prefix.
                latestShieldKeyName = subKeyNames[0];

                functionTrace.Log("There are {0} number of keys", keyCount);

                foreach (string item in subKeyNames) {
                    functionTrace.Log("keyName is {0}", item);
                }

                // With two or more keys, only the first two are compared by their CreationDateTime
                // values. Keys after the second are not considered.
                if (keyCount > 1)
                {
                    string creationTime1 = string.Empty;
                    string creationTime2 = string.Empty;

                    object value = keyRef.OpenSubKey(subKeyNames[0], false).GetValue("CreationDateTime");
                    if (value == null)
                    {
                        throw new Exception(string.Format("Unable to get the creation time of first SHIELD key, error {0}", errorCode));
                    }
                    creationTime1 = value.ToString();
                    functionTrace.Log("The creation time 1 is {0}", creationTime1);

                    keyRef.OpenSubKey(subKeyNames[1], false);
                    object val = keyRef.OpenSubKey(subKeyNames[1], false).GetValue("CreationDateTime");
                    if (val == null)
                    {
                        throw new Exception(string.Format("Unable to get the creation time of second SHIELD key, error {0}", errorCode));
                    }
                    creationTime2 = val.ToString();
                    functionTrace.Log("The creation time 2 is {0}", creationTime2);

                    // A positive difference means the second key was created later, so its name is
                    // returned.
                    if (CompareTimestamps(creationTime1, creationTime2) > 0)
                    {
                        latestShieldKeyName = subKeyNames[1];
                    }
                }
            }
            catch (Exception e)
            {
                functionTrace.Log("Exception occured {0}", e.ToString());
                // Every failure is rethrown as a plain Exception whose message is prefixed with
                // the method name, and the inner exception is not kept.
                throw new System.Exception("GetLatestShieldKeyName: " + e.Message);
            }
            finally
            {
                // The key is closed on both the success and the failure paths.
                if (keyRef != null)
                    keyRef.Close();
            }

            return latestShieldKeyName;
        }

        /// <summary>
        /// Signature of the native signing callback, with StdCall convention. The packet array's
        /// length comes from PacketSize (parameter index 1). The return value is the number of
        /// signature bytes written.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
        public delegate UInt64 PdCrypt3SignatureDelegate(
            [System.Runtime.InteropServices.MarshalAs(
            UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] packet,
            UInt64 PacketSize,
            IntPtr signature,
            UInt64 SignatureBufferSize
            );

        /// <summary>
        /// Native callback that signs a packet with the newest stored private key, using RSA PKCS#1
        /// v1.5 over SHA-256. The signature is copied into the caller's buffer when it fits, and
        /// its length is returned. A too-small buffer or any exception gives 0 and writes nothing.
        /// For example, a 2048-bit key yields a 256-byte signature, so a 128-byte buffer returns 0.
        /// </summary>
        public static UInt64 SignPdCrypt3Packet(
            byte[] packet,
            UInt64 PacketSize,
            IntPtr signature,
            UInt64 SignatureBufferSize
            )
        {


            FunctionTrace functionTrace =
                FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            byte[] signData = new byte[0];

            // Every exception is caught, so none propagates back into the native caller.
            try
            {
                functionTrace.Log(FunctionTraceLevel.Info, "SignPdcCrypt3Packet Callback function entered");

                string ShieldKeyName = GetLatestShieldKeyName();
                functionTrace.Log("The name for ShieldPrivateKey is {0}", ShieldKeyName);

                // An empty key name is turned into an exception, and the catch then returns 0.
                if (ShieldKeyName.Length == 0)
                {
                    functionTrace.Log("ShieldKeyName is empty");
                    throw new System.Exception("SignPdCrypt3Packet: ShieldKeyName is empty");
                }

                // Opens the key by name through CNG, so the private key material stays with the
                // key storage provider.
                var sha256Signer =
                    new RSACng(CngKey.Open(ShieldKeyName));

                functionTrace.Log("Size of the packet to sign = {0}", PacketSize);

                functionTrace.Log("Packet received by Ica service for signing");
                
                foreach (byte b in packet) {
                    functionTrace.Log("Byte : {0}",b);
                }

                functionTrace.Log("Key used = {0}", sha256Signer.Key.ToString());

                signData = sha256Signer.SignData(packet, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
                
                // A signature larger than the buffer is dropped, and the zero-length copy below
                // writes nothing.
                if (((UInt64)signData.Length) > SignatureBufferSize)
                {
                    functionTrace.Log(FunctionTraceLevel.Error, "Error : the size of the Signature buffer {0} is insufficient", SignatureBufferSize);
                    signData = new byte[0];
                }

                // Copies signData.Length bytes to the native pointer, which is safe only because
                // that length was checked against SignatureBufferSize.
                Marshal.Copy(signData, 0, signature, signData.Length);

                functionTrace.Log("Size of the signature = {0}",signData.Length);

                functionTrace.Log("Signature of the packet");

                foreach (byte b in signData) {
                    functionTrace.Log("Byte : {0}",b);
                }

            }
            catch (Exception ex)
            {
                functionTrace.Log("Exception occurded {0}",ex.ToString());
            }
            
            // The return value tells native code how many bytes are valid, and 0 signals failure.
            return (UInt64)signData.Length;
        }

        /// # CallBack functions ##
        //////////////////////////////// 

        protected void Session_ConnectionBroke(BrokenCnxnArgs args)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Does nothing without subscribers. With subscribers, it blocks with no timeout until
            // CreateIcaSession has set the init event, so a disconnect is never delivered for a
            // half-initialized session.
            if (IcaDisconnect != null)
            {
                // wait for session init to complete before notifying the disconnect
                _sessionInitEvent.WaitOne();

                IcaDisconnect(args);

            }

            functionTrace.Exit();
        }

        protected void ProcessAcceptMainConnection(WSCONFIGW config, ICA_ENDPOINT endpoint, uint endpointLength)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool result = false;
            bool duplicateConnection = false;
            bool sessionCreationFailed = false;
            // this is the Main connection so pass in true
            result = ProcessAcceptConnection(config,
                                             endpoint,
                                             endpointLength,
                                             true,
                                             out sessionCreationFailed,
                                             out duplicateConnection);

            // Success records a connect stress event. Failure tells the FSM the accept was aborted
            // and waits for the handler. In Listening_IncomingConnection a non-duplicate abort
            // returns to Listening, while a duplicate keeps the current state.
            if (result)
            {
                CDE.IcaStressEvent.IcaConnect(UInt32.MaxValue);
            }
            else
            {
                // The duplicate flag decides whether the FSM leaves the incoming-connection state
                // or stays in it.
                FsmEventSignalIncomingConnectionAborted
                    evt = new FsmEventSignalIncomingConnectionAborted(duplicateConnection);

                _fsm.PostQueuedEvent(evt);
                evt.ProcessIndicator.WaitOne(System.Threading.Timeout.Infinite);
            }



            // A session that was created and then cancelled is only logged. The disconnect has
            // already been triggered elsewhere.
            if (sessionCreationFailed)
            {
                functionTrace.Log(FunctionTraceLevel.Info, "Session Created but cancelled during processing of remote console connect event => disconnect (already triggered)");
            }

            functionTrace.Exit("Result: {0}", result);
        }

        protected void ProcessAcceptMsiConnnection(WSCONFIGW config, ICA_ENDPOINT endpoint, uint endpointLength)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool result = false;
            bool duplicateConnection = false;
            bool sessionCreationFailed = false;

            // this is an MSI connection, hence false is passed in.
            result = ProcessAcceptConnection(config,
                                             endpoint,
                                             endpointLength,
                                             false,
                                             out sessionCreationFailed,
                                             out duplicateConnection);

            // MSI accepts post no abort event on failure, so a failed secondary stream leaves the
            // FSM state unchanged.
            if (result)
            {
                functionTrace.Log(FunctionTraceLevel.Info, "MSI Session Created.");
            }

            functionTrace.Exit("Result: {0}", result);
        }

        protected bool ProcessAcceptConnection(WSCONFIGW config, ICA_ENDPOINT endpoint, uint endpointLength, bool bMainConnection, out bool sessionCreationFailed, out bool duplicateConnection)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // make sure a Console session exists before triggering RemoteConsoleConnect event
            Singleton<SessionManager>.Instance.WaitForConsoleSessionReadyEvent();

            // Before this line the method blocks until SessionManager reports the console session
            // ready. Only then does it enter the accept lock.
            sessionCreationFailed = false;
            bool result = false;
            bool bValidAcrPermanentListeningConnection = false;
            IcaConnection icaConnection = null;
            IcaClientStack icaClientStack = null;
            System.Net.IPAddress remoteIPAddr = null;
            
            duplicateConnection = false;
            bool existingSessionFound;
            lock (_connectionAttemptsLock)
            {

                // Accepts are serialized by _connectionAttemptsLock. The existing-session check,
                // the stack creation and the FSM hand-off form one unit, so two concurrent accepts
                // cannot both see "no session".
                existingSessionFound = false;
                //Notify LaunchErrorReporter
                Obrotro.LaunchErrorReporter.Reporter.ObrotroCvadLaunchEvent(
                    transaction_id: endpoint.TransactionId, 
                    launchNo: "EstablishICA", 
                    detail: "start", 
                    markerId: "ICA_ESTABLISH", 
                    markerDesc: "VDA requests the ICA Stack to accept an incoming ICA connection and begin the ICA handshake", 
                    module: "VdaSessionMgrWS");
                

                // A session already in the shared slot means this connection is either an ACR
                // reconnection candidate or a duplicate.
                using (LockedItem<IcaSession> lockedSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    if ((lockedSession != null) && (lockedSession.Item != null))
                    {
                        functionTrace.Log(FunctionTraceLevel.Info, "Found already existing IcaSession object (expected)");
                        existingSessionFound = true;
                    }
                }

                // A fresh connection and client stack are created for every accept attempt, and
                // both are disposed on each failure path.
                icaConnection = IcaConnection.Create(false);
                if (icaConnection != null)
                {
                    icaClientStack = IcaClientStack.OpenStack(icaConnection);
                    if (icaClientStack != null)
                    {
                        // Sends the virtual channel environment data to the stack before the
                        // connection is accepted.
                        VerifyVcWhiteListPolicyAndSendIoctlToInitializeVcList(icaClientStack);

                        // When Secure HDX is enabled, every accept registers the signing callback
                        // again and stores a new GCHandle in the same field.
                        if (IsSecureHDXEnabled()) {
                            functionTrace.Log(FunctionTraceLevel.Info, @"Registering SignPdCrypt3Packet function to PicaddApi as a callback");
                            PdCrypt3SignatureDelegate signPdCrypt3PacketDeligate = new PdCrypt3SignatureDelegate(SignPdCrypt3Packet);

                            functionTrace.Log(FunctionTraceLevel.Info, @"delegate created");

                            // The handle keeps the delegate reachable. Without it the garbage
                            // collector could reclaim the delegate while native code still holds
                            // its function pointer.
                            gchSignPdCrypt3Packet = GCHandle.Alloc(signPdCrypt3PacketDeligate);
                            IntPtr CBFPointer = Marshal.GetFunctionPointerForDelegate(signPdCrypt3PacketDeligate);

                            functionTrace.Log(FunctionTraceLevel.Info, @"fucntion pointer received, which points to {0}", CBFPointer);

                            Pica.RegisterSI2SignPacketCallback(CBFPointer);

                            functionTrace.Log(FunctionTraceLevel.Info, @"callback function registered");


                        }

                        // The accept itself. Failure disposes both objects, and the check below
                        // then returns false.
                        if (icaClientStack.ConnectionAccept(config, endpoint, WinStationNameLength))
                        {
                            result = true;
                            //Notify LaunchErrorReporter
                            Obrotro.LaunchErrorReporter.Reporter.ObrotroCvadLaunchEvent(
                                transaction_id: endpoint.TransactionId,
                                launchNo: "EstablishICA",
                                detail: "end",
                                markerId: "ICA_ESTABLISH_OK",
                                markerDesc: "ICA Stack accepted the incoming ICA connection and completed the ICA handshake resulting in ICA traffic flowing",
                                module: "VdaSessionMgrWS");

                        }
                        else
                        {
                            functionTrace.Log(FunctionTraceLevel.Error, "Stack ConnectionAccept failed => discard incoming connection");
                            icaConnection.Dispose();
                            icaConnection = null;
                            icaClientStack.Dispose();
                            icaClientStack = null;
                        }
                    }
                    else
                    {
                        functionTrace.Log(FunctionTraceLevel.Error, "Failed to open IcaClientStack => discard incoming connection");
                        icaConnection.Dispose();
                        icaConnection = null;
                    }
                }
                else
                {
                    functionTrace.Log(FunctionTraceLevel.Error, "Failed to create IcaConnection => discard incoming connection");
                }

                // Covers all three failure paths above with one exit. A launch error event is
                // reported before returning false.
                if ((icaConnection == null) || (icaClientStack == null) || (result == false))
                {
                    functionTrace.Exit("Result: {0}", false);
                    //Notify LaunchErrorReporter
                    Obrotro.LaunchErrorReporter.Reporter.ObrotroCvadLaunchEvent(
                            transaction_id: endpoint.TransactionId,
                            launchNo: "EstablishICA",
                            detail: "error",
                            markerId: "ICA_ESTABLISH_FAILED",
                            markerDesc: "ICA Stack failed to accept the incoming ICA connection and did not complete the ICA handshake",
                            module: "VdaSessionMgrWS");

                    return false;
                }

                if (existingSessionFound)
                {
                    functionTrace.Log(FunctionTraceLevel.Info,
                        "SessionAlreadyEstablished with MainConnection: {0} ACR enabled: {1}",
                        bMainConnection,
                        Obrotro.Portica.Acr.Enabled);

                    // Only a main connection with ACR enabled is offered to the FSM as a
                    // reconnection. MSI connections and non-ACR connections fall through as
                    // duplicates.
                    if ((bMainConnection == true) && (Obrotro.Portica.Acr.Enabled == true))
                    {
                        // If ConnectionAcceptComplete fails, the connection is discarded here
                        // without involving the FSM.
                        if (icaClientStack.ConnectionAcceptComplete() == false)
                        {
                            functionTrace.Log(FunctionTraceLevel.AoImpacting,
                                "Stack ConnectionAcceptComplete failed (expected if secondary MSI connection) => discard incoming connection");
                            if (icaClientStack != null)
                            {
                                icaClientStack.Dispose();
                                icaClientStack = null;
                            }
                            if (icaConnection != null)
                            {
                                icaConnection.Dispose();
                                icaConnection = null;
                            }

                            functionTrace.Exit("Result: {0}", false);
                            
                            return false;
                        }
                        else
                        {
                            functionTrace.Log(FunctionTraceLevel.AoImpacting,
                                "Stack ConnectionAcceptComplete succeeded");

                            FsmEventSignalIncomingConnection evt =
                                new FsmEventSignalIncomingConnection(icaConnection, icaClientStack);
                            _fsm.PostQueuedEvent(evt);
                            // Waits for the FSM handler. In Connected_AcrPermanentListening that
                            // handler validates the ACR cookie and may block for up to about 60
                            // seconds while the old session disconnects.
                            evt.ProcessIndicator.WaitOne(Timeout.Infinite);
                            // True only when the Connected_AcrPermanentListening handler accepted
                            // the cookie. Every other state's handler sets false or leaves it
                            // unset.
                            bValidAcrPermanentListeningConnection = evt.ValidAcrPermanentListeningConnection;
                            functionTrace.Log(FunctionTraceLevel.AoImpacting,
                                "ValidAcrPermanentListeningConnection: {0}",
                                bValidAcrPermanentListeningConnection);
                        }
                    }
                    else
                    {
                        // The accept is still completed, but the connection is closed just below
                        // whatever the result.
                        if (icaClientStack.ConnectionAcceptComplete() == false)
                        {
                            functionTrace.Log(FunctionTraceLevel.AoImpacting,
                                "Stack ConnectionAcceptComplete failed (expected if secondary MSI connection) => incoming connection will be closed"); // not a problem!
                        }
                        else
                        {
                            functionTrace.Log(FunctionTraceLevel.AoImpacting,
                                "Stack ConnectionAcceptComplete succeeded with existing session (connection already established) => incoming connection will be closed"); // not a problem!
                        }

                    }

                    // Any connection not confirmed as an ACR reconnection while a session exists
                    // is marked duplicate. It is disposed, and false is returned.
                    if (bValidAcrPermanentListeningConnection == false)
                    {
                        functionTrace.Log(FunctionTraceLevel.Info,
                            "Found existing session (connection already established) => closing second incoming/pending connection");
                        duplicateConnection = true;

                        if (icaClientStack != null)
                        {
                            icaClientStack.Dispose();
                            icaClientStack = null;
                        }
                        if (icaConnection != null)
                        {
                            icaConnection.Dispose();
                            icaConnection = null;
                        }

                        functionTrace.Exit("Result: {0}", false);
                        return false;
                    }

                }
                else // ((existingSessionFound == true) ... else...
                {
                    // With no existing session, the FSM records the incoming connection, for
                    // example moving from Listening to Listening_IncomingConnection. The handler's
                    // result is not read here.
                    FsmEventSignalIncomingConnection evt =
                        new FsmEventSignalIncomingConnection(icaConnection, icaClientStack);
                    _fsm.PostQueuedEvent(evt);
                    evt.ProcessIndicator.WaitOne(Timeout.Infinite);
                }

                if (bValidAcrPermanentListeningConnection == false)
                {

                    // When the remote address cannot be parsed, remoteIPAddr stays null and is
                    // still passed on to SessionManager.
                    if (endpoint.ToIPAddress(out remoteIPAddr))
                    {
                        functionTrace.Log(FunctionTraceLevel.Info, "Incoming session request from: {0}", remoteIPAddr.ToString());
                    }
                    else
                    {
                        functionTrace.Log(FunctionTraceLevel.Error, "Unable to parse remote address from Transport Driver");
                    }

                    // Connection and transaction ids come from the listener endpoint before
                    // SessionManager sees the connection.
                    icaConnection.ConnectionId = endpoint.Index;
                    icaConnection.TransactionId = endpoint.TransactionId;

                    // SessionManager creates or attaches the session and reports through result
                    // and sessionCreationFailed.
                    Singleton<SessionManager>.Instance.NotifyAllRemoteConsoleConnect(
                        icaConnection,
                        icaClientStack,
                        remoteIPAddr,
                        false, out result, out sessionCreationFailed);
                }
                else // if bValidAcrPermanentListeningConnection == false ... else...
                {

                    if (endpoint.ToIPAddress(out remoteIPAddr))
                    {
                        functionTrace.Log(FunctionTraceLevel.Info, "Incoming (ACR permanent listening) session request from: {0}", remoteIPAddr.ToString());
                    }
                    else
                    {
                        functionTrace.Log(FunctionTraceLevel.Error, "Unable to parse remote address from Transport Driver");
                    }

                    icaConnection.ConnectionId = endpoint.Index;
                    icaConnection.TransactionId = endpoint.TransactionId;

                    // Same hand-off for a confirmed ACR reconnection, except for the replay flag.
                    Singleton<SessionManager>.Instance.NotifyAllRemoteConsoleConnect(
                        icaConnection,
                        icaClientStack,
                        remoteIPAddr,
                        true,   // replay already completed during ACR reconnection
                                // => do not wait for replay completion
                        out result, out sessionCreationFailed);
                }

                // If session creation fails, both objects are disposed here and false is returned
                // to the listener callback.
                if (result == false)
                {
                    functionTrace.Log(FunctionTraceLevel.Error, "Session creation failed (from session FSM processing RemoteConsoleConnect event)");

                    if (icaClientStack != null)
                    {
                        icaClientStack.Dispose();
                    }
                    if (icaConnection != null)
                    {
                        icaConnection.Dispose();
                    }

                    functionTrace.Exit("Result: {0}", false);
                    return false;
                }

            } //lock (_connectionAttemptsLock)

            functionTrace.Exit("Result: {0}", result);

            return result;
        }
        private void VerifyVcWhiteListPolicyAndSendIoctlToInitializeVcList(IcaClientStack stack)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Reads the virtual channel whitelist from policy. Only entries containing '%' require
            // environment data to be sent.
            IEnumerable<string> virtualChannelWhiteList = new
                GroupPolicy.GpfxObjects.VirtualChannelAccessors(0).VirtualChannelWhiteList;

            bool environment = false; 
            foreach (string lChannel in virtualChannelWhiteList)
            {
                if (lChannel.IndexOf('%') != -1)
                {
                    environment = true; // environment variable found
                    break;
                }
            }

            // With no '%' in any entry, the ioctl is sent with no buffer, and no environment data
            // is read.
            if (!environment)
            {
                functionTrace.Log(FunctionTraceLevel.Info, "no environment variable exists in the policy");
                stack.DeviceIoControl(Obrotro.Portica.ICA.Ioctl.IOCTL.ICA_STACK_SEND_ENV_VARIABLE_DATA, null, null);
                return;
            }
            
            IDictionary varValVmPairs = Environment.GetEnvironmentVariables();
     
            // A null or empty environment returns without sending the ioctl at all.
            if(varValVmPairs == null)
            {
               functionTrace.Log(FunctionTraceLevel.Error,  "GetEnvironmentVariables returned null, returning");
                return;
            }
            
            int stringQuantity = varValVmPairs.Count;
            if (stringQuantity == 0)
            {
                functionTrace.Log(FunctionTraceLevel.Error,"No Environment variable retrieved, returning");
                return;
            }

            // Holds unmanaged ANSI copies of every environment name and value until they are
            // packed into the buffer.
            ENVIRONMENT_VARIABLE_DATA[] envVariableData = new 
                ENVIRONMENT_VARIABLE_DATA[stringQuantity];

            int lOffset = 0;
            int lBufferSize = 0;
            
            int intSize = Marshal.SizeOf(typeof(int));
            
            // Packs each variable as an Int32 name length, the name bytes, an Int32 value length
            // and the value bytes, with no terminators. "A"="bc" takes 4+1+4+2 = 11 bytes. The
            // lengths are the managed string lengths.
            foreach (DictionaryEntry lEnvVariableInfo in varValVmPairs)
            {
                
                string varName = (string)lEnvVariableInfo.Key; 
                string varValue =  (string)lEnvVariableInfo.Value;
                envVariableData[lOffset].nameLength = varName.Length;
                envVariableData[lOffset].valueLength = varValue.Length;
                // Each unmanaged copy is freed in the packing loop below, right after its bytes
                // are copied into the buffer.
                envVariableData[lOffset].name = Marshal.StringToHGlobalAnsi(varName);
                envVariableData[lOffset].value = Marshal.StringToHGlobalAnsi(varValue);
                
                // Adds both lengths plus two Int32 length prefixes, so the buffer matches exactly
                // what the loop writes.
                lBufferSize += (envVariableData[lOffset].nameLength + envVariableData[lOffset].valueLength + (2*intSize));

                functionTrace.Log(FunctionTraceLevel.Info,"Env variable retrieved name - {0}", varName);
                lOffset++;
            }
     
            functionTrace.Log(FunctionTraceLevel.AoImpacting, "Total BufferSize - {0}", lBufferSize);
            using (UnmanagedBuffer lBuffer = new UnmanagedBuffer(
                   (uint)lBufferSize,
                   MethodBase.GetCurrentMethod()))
            {
               if(lBuffer != null)
               {
                byte[] dataBuffer;
                IntPtr bufferPtr = lBuffer.Address;
                lOffset = 0;
                // Walks the entries in the same order they were collected, so every length prefix
                // stays next to its data.
                while (lOffset < stringQuantity)
                {
                        Marshal.WriteInt32(bufferPtr,envVariableData[lOffset].nameLength);
                        bufferPtr = IntPtr.Add(bufferPtr, intSize);
                        dataBuffer=new byte[envVariableData[lOffset].nameLength];
                        Marshal.Copy(envVariableData[lOffset].name, dataBuffer, 0, envVariableData[lOffset].nameLength);
                        Marshal.FreeHGlobal(envVariableData[lOffset].name);
                        Marshal.Copy(dataBuffer, 0, bufferPtr, envVariableData[lOffset].nameLength);
                        bufferPtr = IntPtr.Add(bufferPtr, envVariableData[lOffset].nameLength);

                        // The managed copy is cleared after it has been written into the buffer.
                        Array.Clear(dataBuffer, 0, envVariableData[lOffset].nameLength);
                        Marshal.WriteInt32(bufferPtr, envVariableData[lOffset].valueLength);
                        bufferPtr = IntPtr.Add(bufferPtr, intSize);
                        dataBuffer = new byte[envVariableData[lOffset].valueLength];
                        Marshal.Copy(envVariableData[lOffset].value, dataBuffer, 0, envVariableData[lOffset].valueLength);
                        Marshal.FreeHGlobal(envVariableData[lOffset].value);
                        Marshal.Copy(dataBuffer, 0, bufferPtr, envVariableData[lOffset].valueLength);
                        bufferPtr = IntPtr.Add(bufferPtr, envVariableData[lOffset].valueLength);
                        
                        Array.Clear(dataBuffer, 0, envVariableData[lOffset].valueLength);

                        // Increments lOffset by one.
                        lOffset = ++lOffset;
                }
                // Sends the packed buffer to the stack.
                stack.DeviceIoControl(Obrotro.Portica.ICA.Ioctl.IOCTL.ICA_STACK_SEND_ENV_VARIABLE_DATA, lBuffer, null);
                functionTrace.Log(FunctionTraceLevel.AoImpacting, 
                    "ICA_STACK_SEND_ENV_VARIABLE_DATAhas been sent of size - {0}", lBuffer.Size);
               }
            }
        }
        /// <summary>
        /// Passed only to the main TCP listener. It only traces entry and exit.
        /// </summary>
        protected void WaitConnnectionAborted(WSCONFIGW config,
                                              ICA_ENDPOINT endpoint,
                                              uint endpointLength)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            functionTrace.Exit();
        }

        protected bool DestroyIcaSession()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool result = false;

            // Like DestroyIcaListeners, this acts only on the FSM thread and returns false
            // anywhere else.
            if (_fsmThreadId == Thread.CurrentThread.ManagedThreadId)
            {
                // Disposes the session while holding its container lock, so no other user holds it
                // at the same moment.
                using (LockedItem<IcaSession> icaSessionItem =
                         Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    if ((icaSessionItem != null) && (icaSessionItem.Item != null))
                    {
                        icaSessionItem.Item.Dispose();
                    }
                    else
                    {
                        functionTrace.Log(FunctionTraceLevel.Info, "Unable to retrieve IcaSession object while attempting to close listener (expected)");
                    }
                }

                // The slot is cleared after the lock is released. The method returns true whether
                // or not a session existed.
                Singleton<LockedContainer<IcaSession>>.Instance.SetItem(null);

                result = true;

            }
            else
            {
                functionTrace.Log(FunctionTraceLevel.Error,
                    "Invalid calling thread: current thread ID: {0} expected FSM thread ID: {1}",
                    Thread.CurrentThread.ManagedThreadId,
                    _fsmThreadId);
            }

            functionTrace.Exit("Result: {0}", result);
            return result;
        }

        protected void UpdateState(StackState newState, ListenSubstate newListenSubstate)
        {
            FunctionTrace functionTrace =
                FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.AoImpacting,
                    "State: {0} ListenSubstate: {1}",
                    newState, newListenSubstate);

            bool bStateChanged = false;

            lock (_lock)
            {

                // The substate is kept only for Listening and reset to Undefined for any other
                // state.
                if (newState == StackState.Listening)
                {
                    _listenSubstate = newListenSubstate;
                }
                else
                {
                    _listenSubstate = ListenSubstate.Undefined;
                }

                // Only a change of State triggers the events, WMI and external notifications. A
                // substate-only change, such as Listening with Normal becoming Listening with Acr,
                // updates _listenSubstate alone.
                if (newState != State)
                {
                    StackState oldState = State;
                    functionTrace.Log("Current: {0} New: {1}", oldState, newState);

                    // The State setter takes _lock again, which is allowed because Monitor locks
                    // are re-entrant.
                    State = newState;
                    bStateChanged = true;

                    UpdateStateEvents();

                    UpdateWMI();
                }
            }


            // These singletons are notified after _lock is released, using the new state and
            // substate.
            if (bStateChanged)
            {
                Singleton<PrintManager>.Instance.SetStackState(newState);
                Singleton<HotCache>.Instance.State = newState;
                Singleton<StateManager>.Instance.SetStackState(newState, newListenSubstate);
            }

            functionTrace.Exit();
        }

        protected void UpdateExtendedState(ExtendedStackState newExtendedState)
        {
            FunctionTrace functionTrace =
                FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.AoImpacting,
                    "ExtendedState: {0}",
                    newExtendedState);

            lock (_lock)
            {
                // The extended state is set on every state entry, but it is changed and traced
                // only when it differs.
                if (newExtendedState != ExtendedState)
                {
                    ExtendedStackState oldExtendedState = ExtendedState;
                    functionTrace.Log("Current: {0} New: {1}", oldExtendedState, newExtendedState);

                    ExtendedState = newExtendedState;
                }
            }

            functionTrace.Exit();
        }

        protected void UpdateStateEvents()
        {
            // Exactly one of the four events ends up set, matching the current State.
            switch (State)
            {
                case StackState.Connected:
                    _stateIsConnected.Set();
                    _stateIsIdle.Reset();
                    _stateIsListening.Reset();
                    _stateIsShutdown.Reset();
                    break;

                case StackState.Idle:
                    _stateIsConnected.Reset();
                    _stateIsIdle.Set();
                    _stateIsListening.Reset();
                    _stateIsShutdown.Reset();
                    break;

                case StackState.Listening:
                    _stateIsConnected.Reset();
                    _stateIsIdle.Reset();
                    _stateIsListening.Set();
                    _stateIsShutdown.Reset();
                    break;

                case StackState.Shutdown:
                    _stateIsConnected.Reset();
                    _stateIsIdle.Reset();
                    _stateIsListening.Reset();
                    _stateIsShutdown.Set();
                    break;
            }
        }
        protected void UpdateWMI()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                // Publishes the coarse state and the listen substate as integers on the
                // "StackManager" metric. Failures are logged and do not disturb the state change.
                Obrotro_ICAService metric = Singleton<WmiMetricRepository>.Instance.GetMetric<Obrotro_ICAService>("StackManager");
                metric.StackState = (int)State;
                metric.ListenSubState = (int)_listenSubstate;
                Singleton<WmiMetricRepository>.Instance.UpdateMetric<Obrotro_ICAService>(metric);
            }
            catch (Exception ex)
            {
                functionTrace.Except(ex);
                functionTrace.Log(FunctionTraceLevel.Error, "Failed with exception: '{0}'", ex.Message);
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Converts a uint millisecond value for Timer.Change and WaitOne. uint.MaxValue becomes -1
        /// (Timeout.Infinite) and is kept. Values from 2^31 up to uint.MaxValue-1 turn negative and
        /// are clamped to Int32.MaxValue. For example 3000000000 gives Int32.MaxValue, while 60000
        /// stays 60000.
        /// </summary>
        protected static int TimeoutToInt(uint timeout)
        {
            int result = (int)timeout;

            if (result < 0 && result != System.Threading.Timeout.Infinite)
                result = Int32.MaxValue;

            return result;
        }

        /// <summary>
        /// FSM state numbers from 1 to 9. ExtendedStackState must keep the same numbers, because
        /// state ids are cast directly between the two enums.
        /// </summary>
        protected enum StateIdsEnum
        {
            Connected = 1,
            Connected_AcrPermanentListening = 2,
            Connected_AcrIncomingConnection = 3,
            Listening = 4,
            Listening_IncomingConnection = 5,
            Listening_AcrTransientListening = 6,
            Listening_AcrIncomingConnection = 7,
            Idle = 8,
            Shutdown = 9
        }

        /// <summary>
        /// Coarse state for callers. Three FSM states each map to Connected, and four map to
        /// Listening.
        /// </summary>
        public enum StackState
        {
            Connected,
            Idle,
            Listening,
            Shutdown
        }

        /// <summary>
        /// Public mirror of StateIdsEnum, value for value.
        /// </summary>
        public enum ExtendedStackState
        {
            Connected = 1,
            Connected_AcrPermanentListening = 2,
            Connected_AcrIncomingConnection = 3,
            Listening = 4,
            Listening_IncomingConnection = 5,
            Listening_AcrTransientListening = 6,
            Listening_AcrIncomingConnection = 7,
            Idle = 8,
            Shutdown = 9
        }

        /// <summary>
        /// Normal covers the two plain listening states and Acr the two ACR listening states.
        /// Undefined is used outside Listening.
        /// </summary>
        public enum ListenSubstate
        {
            Undefined,
            Normal,
            Acr
        }
        /// <summary>
        /// FSM state ids built from StateIdsEnum values together with that enum's type.
        /// </summary>
        protected class StateIds
        {
            public static readonly FsmStateId
            Connected = new FsmStateId((int)StateIdsEnum.Connected,
                                        typeof(StateIdsEnum));

            public static readonly FsmStateId
            Connected_AcrPermanentListening =
                new FsmStateId((int)StateIdsEnum.Connected_AcrPermanentListening,
                                typeof(StateIdsEnum));

            public static readonly FsmStateId
            Connected_AcrIncomingConnection =
                new FsmStateId((int)StateIdsEnum.Connected_AcrIncomingConnection,
                                typeof(StateIdsEnum));

            public static readonly FsmStateId
            Listening = new FsmStateId((int)StateIdsEnum.Listening,
                                        typeof(StateIdsEnum));

            public static readonly FsmStateId
            Listening_IncomingConnection =
                new FsmStateId((int)StateIdsEnum.Listening_IncomingConnection,
                                typeof(StateIdsEnum));

            public static readonly FsmStateId
            Listening_AcrTransientListening =
                new FsmStateId((int)StateIdsEnum.Listening_AcrTransientListening,
                                typeof(StateIdsEnum));

            public static readonly FsmStateId
            Listening_AcrIncomingConnection =
                new FsmStateId((int)StateIdsEnum.Listening_AcrIncomingConnection,
                                typeof(StateIdsEnum));

            public static readonly FsmStateId
            Idle = new FsmStateId((int)StateIdsEnum.Idle,
                                    typeof(StateIdsEnum));

            public static readonly FsmStateId
            Shutdown = new FsmStateId((int)StateIdsEnum.Shutdown,
                                    typeof(StateIdsEnum));
        }

        /// <summary>
        /// Event numbers starting from 0. EventIds wraps each one, together with this enum's type,
        /// as an FsmEventId.
        /// </summary>
        protected enum EventIdsEnum
        {
            RequestStartup,
            RequestShutdown,
            RequestStartListeners,
            RequestStartAcrTransientListening,
            RequestStartAcrPermanentListening,
            RequestAdjustListenersTimeout,
            RequestStop,
            RequestStopListeners,
            RequestStopListenersWithDelay,
            RequestStopIcaSession,
            SignalIncomingConnection,
            SignalIncomingConnectionAborted,
            SignalConnected,
            SignalConnectedWithAcrEnabled,
            SignalDisconnected,
            SignalListenTimerFired,
            SignalStopListenersWithDelayTimerFired,
            SignalHdxDirect
        }

        /// <summary>
        /// One FsmEventId per request or signal. Each event class below passes one of these to its
        /// base constructor.
        /// </summary>
        protected class EventIds
        {
            public static readonly FsmEventId
            RequestStartup = new FsmEventId((int)EventIdsEnum.RequestStartup,
            typeof(EventIdsEnum));

            public static readonly FsmEventId
            RequestShutdown = new FsmEventId((int)EventIdsEnum.RequestShutdown,
                                            typeof(EventIdsEnum));

            public static readonly FsmEventId
            RequestStartListeners = new FsmEventId((int)EventIdsEnum.RequestStartListeners,
                                                    typeof(EventIdsEnum));

            public static readonly FsmEventId
            RequestStartAcrTransientListening =
                new FsmEventId((int)EventIdsEnum.RequestStartAcrTransientListening,
                                typeof(EventIdsEnum));

            public static readonly FsmEventId
            RequestStartAcrPermanentListening =
                new FsmEventId((int)EventIdsEnum.RequestStartAcrPermanentListening,
                                typeof(EventIdsEnum));

            public static readonly FsmEventId
            RequestAdjustListenersTimeout =
                new FsmEventId((int)EventIdsEnum.RequestAdjustListenersTimeout,
                                typeof(EventIdsEnum));

            public static readonly FsmEventId
            RequestStop = new FsmEventId((int)EventIdsEnum.RequestStop,
                                        typeof(EventIdsEnum));

            public static readonly FsmEventId
            RequestStopListeners = new FsmEventId((int)EventIdsEnum.RequestStopListeners,
                                                typeof(EventIdsEnum));

            public static readonly FsmEventId
            RequestStopListenersWithDelay =
                new FsmEventId((int)EventIdsEnum.RequestStopListenersWithDelay,
                                typeof(EventIdsEnum));

            public static readonly FsmEventId
            RequestStopIcaSession = new FsmEventId((int)EventIdsEnum.RequestStopIcaSession,
                                                    typeof(EventIdsEnum));

            public static readonly FsmEventId
            SignalIncomingConnection =
                new FsmEventId((int)EventIdsEnum.SignalIncomingConnection,
                                typeof(EventIdsEnum));

            public static readonly FsmEventId
            SignalIncomingConnectionAborted =
                new FsmEventId((int)EventIdsEnum.SignalIncomingConnectionAborted,
                                typeof(EventIdsEnum));

            public static readonly FsmEventId
            SignalConnected = new FsmEventId((int)EventIdsEnum.SignalConnected,
                                            typeof(EventIdsEnum));

            public static readonly FsmEventId
            SignalConnectedWithAcrEnabled =
                new FsmEventId((int)EventIdsEnum.SignalConnectedWithAcrEnabled,
                                typeof(EventIdsEnum));

            public static readonly FsmEventId
            SignalDisconnected = new FsmEventId((int)EventIdsEnum.SignalDisconnected,
                                                typeof(EventIdsEnum));

            public static readonly FsmEventId
            SignalListenTimerFired =
                new FsmEventId((int)EventIdsEnum.SignalListenTimerFired,
                                typeof(EventIdsEnum));

            public static readonly FsmEventId
            SignalStopListenersWithDelayTimerFired =
                new FsmEventId((int)EventIdsEnum.SignalStopListenersWithDelayTimerFired,
                                typeof(EventIdsEnum));

            public static readonly FsmEventId
            SignalHdxDirect =
                new FsmEventId((int)EventIdsEnum.SignalHdxDirect,
                                typeof(EventIdsEnum));
        }

        /// <summary>
        /// Waitable events carry a Result written by the FSM handler. Callers read it only after
        /// ProcessIndicator is signalled, and a state without a handler leaves it at its default.
        /// </summary>
        protected class FsmEventRequestStartup : FsmWaitableEvent
        {
            private bool _bResult;

            public FsmEventRequestStartup()
                : base(EventIds.RequestStartup)
            {
            }

            public bool Result
            {
                get
                {
                    return _bResult;
                }
                set
                {
                    _bResult = value;
                }
            }
        }

        protected class FsmEventRequestShutdown : FsmWaitableEvent
        {
            private bool _bResult;

            public FsmEventRequestShutdown()
                : base(EventIds.RequestShutdown)
            {
            }

            public bool Result
            {
                get
                {
                    return _bResult;
                }
                set
                {
                    _bResult = value;
                }
            }
        }

        /// <summary>
        /// Carries the listen timeout in milliseconds. TimeoutToInt converts it when the listen
        /// timer is armed, and the int Result is 0 or an error code.
        /// </summary>
        protected class FsmEventRequestStartListeners : FsmWaitableEvent
        {
            private uint _timeout;
            private int _result;

            public FsmEventRequestStartListeners(uint timeout)
                : base(EventIds.RequestStartListeners)
            {
                _timeout = timeout;
            }

            public uint Timeout
            {
                get
                {
                    return _timeout;
                }
            }

            public int Result
            {
                get
                {
                    return _result;
                }
                set
                {
                    _result = value;
                }
            }
        }

        /// <summary>
        /// Same shape as the normal start event. Its timeout must be finite, which
        /// StartListenersForAcrTransientListening enforces.
        /// </summary>
        protected class FsmEventRequestStartAcrTransientListening :
                                FsmWaitableEvent
        {
            private uint _timeout;
            private int _result;

            public FsmEventRequestStartAcrTransientListening(uint timeout)
                : base(EventIds.RequestStartAcrTransientListening)
            {
                _timeout = timeout;
            }

            public uint Timeout
            {
                get
                {
                    return _timeout;
                }
            }

            public int Result
            {
                get
                {
                    return _result;
                }
                set
                {
                    _result = value;
                }
            }
        }

        /// <summary>
        /// Handled only by the Connected state, which creates listeners without a timer.
        /// </summary>
        protected class FsmEventRequestStartAcrPermanentListening :
                            FsmWaitableEvent
        {
            private int _result;

            public FsmEventRequestStartAcrPermanentListening()
                : base(EventIds.RequestStartAcrPermanentListening)
            {
            }

            public int Result
            {
                get
                {
                    return _result;
                }
                set
                {
                    _result = value;
                }
            }
        }

        /// <summary>
        /// New listen timeout in milliseconds. Result reports whether Timer.Change succeeded.
        /// </summary>
        protected class FsmEventRequestAdjustListenersTimeout : FsmWaitableEvent
        {
            private uint _timeout;
            private bool _bResult;

            public FsmEventRequestAdjustListenersTimeout(uint timeout)
                : base(EventIds.RequestAdjustListenersTimeout)
            {
                _timeout = timeout;
            }

            public uint Timeout
            {
                get
                {
                    return _timeout;
                }
            }

            public bool Result
            {
                get
                {
                    return _bResult;
                }
                set
                {
                    _bResult = value;
                }
            }
        }

        protected class FsmEventRequestStop : FsmWaitableEvent
        {
            private bool _bResult;

            public FsmEventRequestStop()
                : base(EventIds.RequestStop)
            {
            }

            public bool Result
            {
                get
                {
                    return _bResult;
                }
                set
                {
                    _bResult = value;
                }
            }
        }

        protected class FsmEventRequestStopListeners : FsmWaitableEvent
        {
            private bool _bResult;

            public FsmEventRequestStopListeners()
                : base(EventIds.RequestStopListeners)
            {
            }

            public bool Result
            {
                get
                {
                    return _bResult;
                }
                set
                {
                    _bResult = value;
                }
            }
        }

        /// <summary>
        /// The delay is in milliseconds. The second constructor also asks the timer callback to
        /// request ACR permanent listening after the stop.
        /// </summary>
        protected class FsmEventRequestStopListenersWithDelay : FsmWaitableEvent
        {
            private uint _delay;
            private bool _bStartAcrPermanentListening;
            private bool _bResult;

            public FsmEventRequestStopListenersWithDelay(uint delay)
                : base(EventIds.RequestStopListenersWithDelay)
            {
                _delay = delay;
            }

            public FsmEventRequestStopListenersWithDelay(uint delay,
                                            bool bStartAcrPermanentListening)
                : base(EventIds.RequestStopListenersWithDelay)
            {
                _delay = delay;
                _bStartAcrPermanentListening = bStartAcrPermanentListening;
            }

            public uint Delay
            {
                get
                {
                    return _delay;
                }
            }

            public bool StartAcrPermanentListening
            {
                get
                {
                    return _bStartAcrPermanentListening;
                }
            }

            public bool Result
            {
                get
                {
                    return _bResult;
                }
                set
                {
                    _bResult = value;
                }
            }
        }

        protected class FsmEventRequestStopIcaSession : FsmWaitableEvent
        {
            private bool _bResult;
            public FsmEventRequestStopIcaSession()
                : base(EventIds.RequestStopIcaSession)
            {
            }

            public bool Result
            {
                get
                {
                    return _bResult;
                }
                set
                {
                    _bResult = value;
                }
            }
        }

        /// <summary>
        /// Carries the accepted connection and stack to the FSM.
        /// ValidAcrPermanentListeningConnection is written by the handler and read back by
        /// ProcessAcceptConnection after the wait.
        /// </summary>
        protected class FsmEventSignalIncomingConnection : FsmWaitableEvent
        {
            protected IcaConnection _connection;
            protected IcaClientStack _stack;
            protected bool _bValidAcrPermanentListeningConnection;

            public FsmEventSignalIncomingConnection(IcaConnection connection, IcaClientStack stack)
                : base(EventIds.SignalIncomingConnection)
            {
                _connection = connection;
                _stack = stack;

            }

            public IcaConnection Connection
            {
                get
                {
                    return _connection;
                }
            }

            public IcaClientStack Stack
            {
                get
                {
                    return _stack;
                }
            }

            public bool ValidAcrPermanentListeningConnection
            {
                get
                {
                    return _bValidAcrPermanentListeningConnection;
                }
                set
                {
                    _bValidAcrPermanentListeningConnection = value;
                }
            }
        }

        /// <summary>
        /// Reports a failed main accept. DuplicateConnection tells Listening_IncomingConnection to
        /// stay in that state instead of returning to Listening.
        /// </summary>
        protected class FsmEventSignalIncomingConnectionAborted :
                            FsmWaitableEvent
        {
            private bool _bResult;
            protected bool _duplicateConnection;

            public FsmEventSignalIncomingConnectionAborted(bool duplicateConnection)
                : base(EventIds.SignalIncomingConnectionAborted)
            {
                _duplicateConnection = duplicateConnection;
            }

            public bool DuplicateConnection
            {
                get
                {
                    return _duplicateConnection;
                }
            }

            public bool Result
            {
                get
                {
                    return _bResult;
                }
                set
                {
                    _bResult = value;
                }
            }
        }

        protected class FsmEventSignalConnected : FsmWaitableEvent
        {
            private bool _bResult;

            public FsmEventSignalConnected()
                : base(EventIds.SignalConnected)
            {
            }

            public bool Result
            {
                get
                {
                    return _bResult;
                }
                set
                {
                    _bResult = value;
                }
            }
        }

        protected class FsmEventSignalConnectedWithAcrEnabled : FsmWaitableEvent
        {
            private bool _bResult;

            public FsmEventSignalConnectedWithAcrEnabled()
                : base(EventIds.SignalConnectedWithAcrEnabled)
            {
            }

            public bool Result
            {
                get
                {
                    return _bResult;
                }
                set
                {
                    _bResult = value;
                }
            }
        }

        protected class FsmEventSignalDisconnected : FsmWaitableEvent
        {
            private bool _bResult;

            public FsmEventSignalDisconnected()
                : base(EventIds.SignalDisconnected)
            {
            }

            public bool Result
            {
                get
                {
                    return _bResult;
                }
                set
                {
                    _bResult = value;
                }
            }
        }

        /// <summary>
        /// Queued by the listen timer callback, which does not wait for it.
        /// </summary>
        protected class FsmEventSignalListenTimerFired : FsmWaitableEvent
        {
            public FsmEventSignalListenTimerFired()
                : base(EventIds.SignalListenTimerFired)
            {
            }
        }

        /// <summary>
        /// Queued by the delayed-stop timer callback, which does not wait for it.
        /// </summary>
        protected class FsmEventSignalStopListenersWithDelayTimerFired :
                            FsmWaitableEvent
        {
            public FsmEventSignalStopListenersWithDelayTimerFired()
                : base(EventIds.SignalStopListenersWithDelayTimerFired)
            {
            }
        }

        /// <summary>
        /// Carries the connection stack handle, the HDX Direct version and the username from
        /// TriggerHDXDirect to Generic_OnSignalHdxDirect. The defaults are version 1 and an empty
        /// name.
        /// </summary>
        protected class FsmEventSignalHdxDirect : FsmWaitableEvent
        {
            private bool _bResult;
            protected IntPtr _stack = IntPtr.Zero;
            protected uint _version = 1;
            protected String _username = "";
            public FsmEventSignalHdxDirect(IntPtr ConnectionStackHandle, uint version, String username)
                : base(EventIds.SignalHdxDirect)
            {
                _stack = ConnectionStackHandle;
                _version = version;
                _username = username;
            }

            public bool Result
            {
                get
                {
                    return _bResult;
                }
                set
                {
                    _bResult = value;
                }
            }
            public IntPtr Stack
            {
                get 
                {
                    return _stack;
                }
            }
            public uint version
            {
                get
                {
                    return _version;
                }
            }
            public string username
            {
                get 
                {
                    return _username;
                }
            }
        }

        /// <summary>
        /// The stack's state machine. FsmActiveFsm runs the handlers on its own thread, and the
        /// three timer callbacks run on timer threads and only talk to it by queuing events. The
        /// owner reference gives handlers access to the listener and session helpers, whose destroy
        /// methods act only on this thread.
        /// </summary>
        protected class Fsm : FsmActiveFsm, IDisposable
        {
            protected StackManager _owner;
            protected Timer _listenTimer;
            protected Timer _stopListenersWithDelayTimer;
            /// <summary>
            /// True while a delayed stop is pending. The start-listeners handlers clear it, so a
            /// timer that fires afterwards does not destroy the newly created listeners.
            /// </summary>
            protected volatile bool _bStopListenersWithDelayTimerActive;
            protected Timer _autoListenTimer;
            /// <summary>
            /// Copied from the latest delayed-stop request. The delayed-stop timer callback reads
            /// it to decide whether to queue an ACR permanent listening request.
            /// </summary>
            protected bool _bStartAcrPermanentListening;

            /// <summary>
            /// Makes a second Dispose call skip the timer teardown and go straight to the base
            /// class.
            /// </summary>
            private bool _alreadyDisposed = false; // To detect redundant calls


            public Fsm(StackManager owner)
                : base("StackManagerFsm")
            {
                _owner = owner;

                // All three timers start disabled, with infinite due time and period, and are
                // armed only by handlers.
                _listenTimer = new Timer(ListenTimerCallback, null, Timeout.Infinite, Timeout.Infinite);
                _stopListenersWithDelayTimer = new Timer(StopListenersWithDelayTimerCallback, null, Timeout.Infinite, Timeout.Infinite);
                _autoListenTimer = new Timer(AutoListenTimerCallback, null, Timeout.Infinite, Timeout.Infinite);
            }

            protected override void Dispose(bool disposing)
            {
                if (!_alreadyDisposed)
                {
                    if (disposing)
                    {
                        // Each timer is disarmed before disposal so that no callback fires during
                        // teardown.
                        if (_listenTimer != null)
                        {
                            _listenTimer.Change(Timeout.Infinite, Timeout.Infinite);
                            _listenTimer.Dispose();
                        }

                        if (_stopListenersWithDelayTimer != null)
                        {
                            _stopListenersWithDelayTimer.Change(Timeout.Infinite, Timeout.Infinite);
                            _stopListenersWithDelayTimer.Dispose();
                        }

                        if (_autoListenTimer != null)
                        {
                            _autoListenTimer.Change(Timeout.Infinite, Timeout.Infinite);
                            _autoListenTimer.Dispose();
                        }
                    }

                    _alreadyDisposed = true;
                }

                // Call base class implementation.
                base.Dispose(disposing);
            }

            /// <summary>
            /// Builds the nine states and their transitions. Each registration names the event, the
            /// handler, the state to enter on success and, for handlers that can fail, a second
            /// state to use when they call SetFailureGoingToErrorState. Events not registered in a
            /// state go to Generic_OnDefaultTransition, which changes nothing.
            /// </summary>
            public override void InitializeStates()
            {
                FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                // Every state uses the same do-nothing default transition. RequestStartup is
                // registered only on Shutdown, so only a stack that has been shut down can start.
                FsmState stateShutdown = new FsmState(StateIds.Shutdown,
                               Generic_OnDefaultTransition);
                FsmState stateIdle = new FsmState(StateIds.Idle,
                               Generic_OnDefaultTransition);
                FsmState stateListening = new FsmState(StateIds.Listening,
                               Generic_OnDefaultTransition);
                FsmState stateListening_IncomingConnection =
                    new FsmState(StateIds.Listening_IncomingConnection,
                                    Generic_OnDefaultTransition);
                FsmState stateListening_AcrTransientListening =
                    new FsmState(StateIds.Listening_AcrTransientListening,
                                    Generic_OnDefaultTransition);
                FsmState stateListening_AcrIncomingConnection =
                    new FsmState(StateIds.Listening_AcrIncomingConnection,
                                    Generic_OnDefaultTransition);
                FsmState stateConnected =
                            new FsmState(StateIds.Connected,
                                            Generic_OnDefaultTransition);
                FsmState stateConnected_AcrPermanentListening =
                            new FsmState(StateIds.Connected_AcrPermanentListening,
                                            Generic_OnDefaultTransition);
                FsmState stateConnected_AcrIncomingConnection =
                            new FsmState(StateIds.Connected_AcrIncomingConnection,
                                            Generic_OnDefaultTransition);

                // ICA stack always boots up in the shutdown state
                stateShutdown.AddTransitionFn(EventIds.RequestStartup,
                    Shutdown_OnRequestStartup, stateIdle);

                // Idle state
                stateIdle.EntryHandler = Idle_EntryHandler;
                stateIdle.LeaveHandler = Idle_LeaveHandler;
                // From Idle, a failed start-listeners request stays in Idle; success goes to
                // Listening.
                stateIdle.AddTransitionFn(EventIds.RequestShutdown,
                    Generic_OnRequestShutdown, stateShutdown);
                stateIdle.AddTransitionFn(EventIds.RequestStartListeners,
                    Idle_OnRequestStartListeners, stateListening, stateIdle);
                stateIdle.AddTransitionFn(EventIds.RequestStartAcrTransientListening,
                    Idle_OnRequestStartAcrTransientListening, stateListening_AcrTransientListening,
                                    stateIdle);
                stateIdle.AddTransitionFn(EventIds.SignalDisconnected,
                    Generic_OnSignalDisconnected, stateIdle);
                // Idle also accepts a session stop, so a leftover session can be disposed while
                // nothing is listening.
                stateIdle.AddTransitionFn(EventIds.RequestStopIcaSession,
                    Generic_IncomingConnection_OnRequestStopIcaSession, stateIdle);

                // Listening state
                stateListening.EntryHandler = Listening_EntryHandler;
                // Listening handles restarts, timeouts, stops and incoming connections. A listen
                // timeout or a completed delayed stop leads to Idle.
                stateListening.LeaveHandler = Listening_LeaveHandler;
                stateListening.AddTransitionFn(EventIds.RequestShutdown,
                    Generic_OnRequestShutdown, stateShutdown);
                // A restart while already listening destroys and recreates the listeners. On
                // failure the FSM goes to Idle.
                stateListening.AddTransitionFn(EventIds.RequestStartListeners,
                        Generic_Listening_OnRequestStartListeners, stateListening, stateIdle);
                stateListening.AddTransitionFn(EventIds.RequestAdjustListenersTimeout,
                    Generic_OnRequestAdjustListenersTimeout, stateListening);
                stateListening.AddTransitionFn(EventIds.RequestStop,
                    Generic_OnRequestStop, stateIdle);
                stateListening.AddTransitionFn(EventIds.RequestStopListeners,
                    Generic_OnRequestStopListeners, stateIdle);
                // A delayed stop keeps the state for now. The timer event later moves the FSM to
                // Idle.
                stateListening.AddTransitionFn(EventIds.RequestStopListenersWithDelay,
                    Generic_OnRequestStopListenersWithDelay, stateListening);
                stateListening.AddTransitionFn(EventIds.RequestStartAcrTransientListening,
                    Listening_OnRequestStartAcrTransientListening,
                    stateListening_AcrTransientListening);
                stateListening.AddTransitionFn(EventIds.RequestStopIcaSession,
                    Generic_Listening_OnRequestStopIcaSession,
                    stateListening);
                // An accepted connection moves the FSM to Listening_IncomingConnection until the
                // session signals connected or the accept is aborted.
                stateListening.AddTransitionFn(EventIds.SignalIncomingConnection,
                    Listening_OnSignalIncomingConnection,
                    stateListening_IncomingConnection);
                stateListening.AddTransitionFn(EventIds.SignalListenTimerFired,
                    Listening_OnSignalListenTimerFired,
                    stateIdle);
                stateListening.AddTransitionFn(EventIds.SignalStopListenersWithDelayTimerFired,
                    Generic_OnSignalStopListenersWithDelayTimerFired, stateIdle);
                stateListening.AddTransitionFn(EventIds.SignalDisconnected,
                    Generic_OnSignalDisconnected, stateListening);

                // Listening_IncomingConnection state
                stateListening_IncomingConnection.EntryHandler =
                              Listening_IncomingConnection_EntryHandler;
                // While a connection is being processed, start requests are refused, listen
                // timeouts are postponed, and a second incoming signal is only logged.
                stateListening_IncomingConnection.LeaveHandler =
                              Listening_IncomingConnection_LeaveHandler;
                stateListening_IncomingConnection.AddTransitionFn(EventIds.RequestShutdown,
                              Generic_OnRequestShutdown,
                              stateShutdown);
                stateListening_IncomingConnection.AddTransitionFn(EventIds.RequestStartListeners,
                              Generic_Listening_IncomingConnection_OnRequestStartListeners,
                              stateListening_IncomingConnection);
                // Adjusting the timeout here returns the FSM to plain Listening.
                stateListening_IncomingConnection.AddTransitionFn(EventIds.RequestAdjustListenersTimeout,
                              Generic_OnRequestAdjustListenersTimeout,
                              stateListening);
                stateListening_IncomingConnection.AddTransitionFn(EventIds.RequestStop,
                                Generic_OnRequestStop, stateIdle);
                stateListening_IncomingConnection.AddTransitionFn(EventIds.RequestStopListeners,
                              Generic_IncomingConnection_OnRequestStopListeners, stateIdle);
                stateListening_IncomingConnection.AddTransitionFn(EventIds.RequestStopListenersWithDelay,
                              Generic_OnRequestStopListenersWithDelay,
                              stateListening_IncomingConnection);
                stateListening_IncomingConnection.AddTransitionFn(EventIds.RequestStopIcaSession,
                                Generic_IncomingConnection_OnRequestStopIcaSession, stateListening);

                // A connected signal without ACR goes to Connected. The ACR variant goes to
                // Connected_AcrPermanentListening.
                stateListening_IncomingConnection.AddTransitionFn(EventIds.SignalConnected,
                                Listening_IncomingConnection_OnSignalConnected, stateConnected,
                                stateListening);
                stateListening_IncomingConnection.AddTransitionFn(EventIds.SignalConnectedWithAcrEnabled,
                                Listening_IncomingConnection_OnSignalConnectedWithAcrEnabled,
                                stateConnected_AcrPermanentListening,
                                stateListening);
                stateListening_IncomingConnection.AddTransitionFn(EventIds.SignalIncomingConnection,
                                Listening_IncomingConnection_OnSignalIncomingConnection,
                                stateListening_IncomingConnection);
                // The first target is used for a normal abort and the second when the abort was a
                // duplicate connection.
                stateListening_IncomingConnection.AddTransitionFn(EventIds.SignalIncomingConnectionAborted,
                                Listening_IncomingConnection_OnSignalIncomingConnectionAborted,
                                stateListening, stateListening_IncomingConnection);
                stateListening_IncomingConnection.AddTransitionFn(EventIds.SignalListenTimerFired,
                                Listening_IncomingConnection_OnSignalListenTimerFired,
                                stateListening_IncomingConnection);
                stateListening_IncomingConnection.AddTransitionFn(EventIds.SignalStopListenersWithDelayTimerFired,
                              Generic_IncomingConnection_OnSignalStopListenersWithDelayTimerFired,
                              stateIdle);
                stateListening_IncomingConnection.AddTransitionFn(EventIds.SignalDisconnected,
                                    Generic_OnSignalDisconnected, stateListening_IncomingConnection);

                // Listening_AcrTransientListening state
                stateListening_AcrTransientListening.EntryHandler =
                                Listening_AcrTransientListening_EntryHandler;
                // Transient ACR listening behaves like Listening, except that an incoming
                // connection leads to Listening_AcrIncomingConnection.
                stateListening_AcrTransientListening.LeaveHandler =
                                Listening_AcrTransientListening_LeaveHandler;
                stateListening_AcrTransientListening.AddTransitionFn(EventIds.RequestShutdown,
                                Generic_OnRequestShutdown, stateShutdown);
                stateListening_AcrTransientListening.AddTransitionFn(EventIds.RequestStartListeners,
                                Generic_Listening_OnRequestStartListeners,
                                stateListening, stateIdle);
                stateListening_AcrTransientListening.AddTransitionFn(EventIds.RequestAdjustListenersTimeout,
                                Generic_OnRequestAdjustListenersTimeout,
                                stateListening_AcrTransientListening);
                stateListening_AcrTransientListening.AddTransitionFn(EventIds.RequestStop,
                                Generic_OnRequestStop, stateIdle);
                stateListening_AcrTransientListening.AddTransitionFn(EventIds.RequestStopListeners,
                                Generic_OnRequestStopListeners, stateIdle);
                stateListening_AcrTransientListening.AddTransitionFn(EventIds.RequestStopListenersWithDelay,
                                Generic_OnRequestStopListenersWithDelay,
                                stateListening_AcrTransientListening);
                stateListening_AcrTransientListening.AddTransitionFn(EventIds.RequestStopIcaSession,
                                Generic_Listening_OnRequestStopIcaSession,
                                stateListening_AcrTransientListening);
                stateListening_AcrTransientListening.AddTransitionFn(EventIds.SignalIncomingConnection,
                                Listening_AcrTransientListening_OnSignalIncomingConnection,
                                stateListening_AcrIncomingConnection);
                stateListening_AcrTransientListening.AddTransitionFn(EventIds.SignalListenTimerFired,
                                Listening_AcrTransientListening_OnSignalListenTimerFired,
                                stateIdle);
                stateListening_AcrTransientListening.AddTransitionFn(EventIds.SignalStopListenersWithDelayTimerFired,
                                Generic_OnSignalStopListenersWithDelayTimerFired, stateIdle);
                stateListening_AcrTransientListening.AddTransitionFn(EventIds.SignalDisconnected,
                            Generic_OnSignalDisconnected, stateListening_AcrTransientListening);

                // Listening_AcrIncomingConnection state
                stateListening_AcrIncomingConnection.EntryHandler =
                                Listening_AcrIncomingConnection_EntryHandler;
                // An ACR incoming connection that is aborted destroys the session and returns to
                // transient ACR listening.
                stateListening_AcrIncomingConnection.LeaveHandler =
                                Listening_AcrIncomingConnection_LeaveHandler;
                stateListening_AcrIncomingConnection.AddTransitionFn(EventIds.RequestShutdown,
                                Generic_OnRequestShutdown, stateShutdown);
                stateListening_AcrIncomingConnection.AddTransitionFn(EventIds.RequestStartListeners,
                                Generic_Listening_IncomingConnection_OnRequestStartListeners,
                                stateListening_AcrIncomingConnection);
                stateListening_AcrIncomingConnection.AddTransitionFn(EventIds.RequestAdjustListenersTimeout,
                                Generic_OnRequestAdjustListenersTimeout,
                                stateListening_AcrIncomingConnection);
                stateListening_AcrIncomingConnection.AddTransitionFn(EventIds.RequestStop,
                                Generic_OnRequestStop, stateIdle);
                stateListening_AcrIncomingConnection.AddTransitionFn(EventIds.RequestStopListeners,
                                Generic_IncomingConnection_OnRequestStopListeners, stateIdle);
                stateListening_AcrIncomingConnection.AddTransitionFn(EventIds.RequestStopListenersWithDelay,
                                Generic_OnRequestStopListenersWithDelay,
                                stateListening_AcrIncomingConnection);
                stateListening_AcrIncomingConnection.AddTransitionFn(EventIds.RequestStopIcaSession,
                                Generic_IncomingConnection_OnRequestStopIcaSession,
                                stateListening);

                // A connected signal here leads to Connected. The two later states are only
                // failure targets, and this handler always succeeds.
                stateListening_AcrIncomingConnection.AddTransitionFn(EventIds.SignalConnected,
                                Listening_AcrIncomingConnection_OnSignalConnected,
                                stateConnected, stateListening_AcrTransientListening, stateIdle);
                stateListening_AcrIncomingConnection.AddTransitionFn(EventIds.SignalConnectedWithAcrEnabled,
                                Listening_AcrIncomingConnection_OnSignalConnectedWithAcrEnabled,
                                stateConnected_AcrPermanentListening,
                                stateListening_AcrTransientListening, stateIdle);
                stateListening_AcrIncomingConnection.AddTransitionFn(EventIds.SignalIncomingConnection,
                                Listening_AcrIncomingConnection_OnSignalIncomingConnection,
                                stateListening_AcrIncomingConnection);
                stateListening_AcrIncomingConnection.AddTransitionFn(EventIds.SignalIncomingConnectionAborted,
                                Listening_AcrIncomingConnection_OnSignalIncomingConnectionAborted,
                                stateListening_AcrTransientListening);
                stateListening_AcrIncomingConnection.AddTransitionFn(EventIds.SignalListenTimerFired,
                                Listening_AcrIncomingConnection_OnSignalListenTimerFired,
                                stateListening_AcrIncomingConnection);
                stateListening_AcrIncomingConnection.AddTransitionFn(EventIds.SignalStopListenersWithDelayTimerFired,
                                Generic_IncomingConnection_OnSignalStopListenersWithDelayTimerFired,
                                stateIdle);
                stateListening_AcrIncomingConnection.AddTransitionFn(EventIds.SignalDisconnected,
                                Generic_OnSignalDisconnected, stateListening_AcrIncomingConnection);

                // Connected state
                stateConnected.AddTransitionFn(EventIds.RequestShutdown,
                            Generic_OnRequestShutdown, stateShutdown);
                // Connected accepts permanent ACR listening requests. Success goes to
                // Connected_AcrPermanentListening, and failure stays Connected.
                stateConnected.AddTransitionFn(EventIds.RequestStartAcrPermanentListening,
                            Connected_OnRequestStartAcrPermanentListening, stateConnected_AcrPermanentListening, stateConnected);
                stateConnected.AddTransitionFn(EventIds.RequestStop,
                            Generic_OnRequestStop, stateIdle);
                // Stopping listeners while connected keeps the Connected state.
                stateConnected.AddTransitionFn(EventIds.RequestStopListeners,
                            Generic_OnRequestStopListeners, stateConnected);
                stateConnected.AddTransitionFn(EventIds.RequestStopListenersWithDelay,
                            Generic_OnRequestStopListenersWithDelay,
                            stateConnected);
                // Stopping the session from Connected goes to Idle.
                stateConnected.AddTransitionFn(EventIds.RequestStopIcaSession,
                            Generic_Connected_OnRequestStopIcaSession, stateIdle);
                // Incoming connections while connected are marked invalid, so
                // ProcessAcceptConnection drops them as duplicates.
                stateConnected.AddTransitionFn(EventIds.SignalIncomingConnection,
                            Connected_OnSignalIncomingConnection,
                            stateConnected);
                stateConnected.AddTransitionFn(EventIds.SignalStopListenersWithDelayTimerFired,
                            Generic_OnSignalStopListenersWithDelayTimerFired, stateConnected);
                stateConnected.AddTransitionFn(EventIds.SignalDisconnected,
                          Generic_OnSignalDisconnected, stateConnected);
                // HDX Direct is registered only here and in Connected_AcrPermanentListening, so it
                // starts only with an established session.
                stateConnected.AddTransitionFn(EventIds.SignalHdxDirect,
                          Generic_OnSignalHdxDirect, stateConnected);

                // Connected_AcrPermanentListening state
                stateConnected_AcrPermanentListening.EntryHandler =
                            Connected_AcrPermanentListening_EntryHandler;
                // While connected with permanent ACR listening, an incoming connection may be an
                // ACR reconnection and is validated by the handler.
                stateConnected_AcrPermanentListening.AddTransitionFn(EventIds.RequestShutdown,
                            Generic_OnRequestShutdown, stateShutdown);
                stateConnected_AcrPermanentListening.AddTransitionFn(EventIds.RequestStop,
                            Generic_OnRequestStop, stateIdle);
                stateConnected_AcrPermanentListening.AddTransitionFn(EventIds.RequestStopListeners,
                            Generic_OnRequestStopListeners, stateConnected);
                stateConnected_AcrPermanentListening.AddTransitionFn(EventIds.RequestStopListenersWithDelay,
                            Generic_OnRequestStopListenersWithDelay,
                            stateConnected_AcrPermanentListening);
                // Stopping the session from this state goes to Listening, because the ACR
                // listeners still exist.
                stateConnected_AcrPermanentListening.AddTransitionFn(EventIds.RequestStopIcaSession,
                            Generic_Connected_OnRequestStopIcaSession, stateListening);
                // A valid reconnection goes to Connected_AcrIncomingConnection. An invalid one
                // keeps this state, and the connection is dropped.
                stateConnected_AcrPermanentListening.AddTransitionFn(EventIds.SignalIncomingConnection,
                            Connected_AcrPermanentListening_OnSignalIncomingConnection,
                            stateConnected_AcrIncomingConnection, stateConnected_AcrPermanentListening);
                stateConnected_AcrPermanentListening.AddTransitionFn(EventIds.SignalIncomingConnectionAborted,
                            Connected_AcrPermanentListening_OnSignalIncomingConnectionAborted,
                            stateConnected_AcrPermanentListening);
                stateConnected_AcrPermanentListening.AddTransitionFn(EventIds.SignalStopListenersWithDelayTimerFired,
                            Generic_OnSignalStopListenersWithDelayTimerFired, stateConnected);
                stateConnected_AcrPermanentListening.AddTransitionFn(EventIds.SignalDisconnected,
                      Generic_OnSignalDisconnected, stateConnected_AcrPermanentListening);
                stateConnected_AcrPermanentListening.AddTransitionFn(EventIds.SignalHdxDirect,
                      Generic_OnSignalHdxDirect, stateConnected_AcrPermanentListening);

                // Connected_AcrIncomingConnection state
                stateConnected_AcrIncomingConnection.AddTransitionFn(EventIds.RequestShutdown,
                            Generic_OnRequestShutdown, stateShutdown);
                // Reached during an ACR reconnection. A connected signal completes it, while an
                // abort destroys the listeners and the session and goes to Idle.
                stateConnected_AcrIncomingConnection.AddTransitionFn(EventIds.RequestStop,
                            Generic_OnRequestStop, stateIdle);
                stateConnected_AcrIncomingConnection.AddTransitionFn(EventIds.RequestStopListeners,
                            Generic_IncomingConnection_OnRequestStopListeners, stateIdle);
                stateConnected_AcrIncomingConnection.AddTransitionFn(EventIds.RequestStopListenersWithDelay,
                            Generic_OnRequestStopListenersWithDelay,
                            stateConnected_AcrIncomingConnection);

                stateConnected_AcrIncomingConnection.AddTransitionFn(EventIds.SignalConnected,
                            Connected_AcrIncomingConnection_OnSignalConnected,
                            stateConnected, stateIdle);
                stateConnected_AcrIncomingConnection.AddTransitionFn(EventIds.SignalConnectedWithAcrEnabled,
                            Connected_AcrIncomingConnection_OnSignalConnectedWithAcrEnabled,
                            stateConnected_AcrPermanentListening, stateIdle);
                stateConnected_AcrIncomingConnection.AddTransitionFn(EventIds.SignalIncomingConnectionAborted,
                            Connected_AcrIncomingConnection_OnSignalIncomingConnectionAborted,
                            stateIdle);
                stateConnected_AcrIncomingConnection.AddTransitionFn(EventIds.RequestStopIcaSession,
                            Generic_Connected_OnRequestStopIcaSession,
                            stateListening);

                stateConnected_AcrIncomingConnection.AddTransitionFn(EventIds.SignalIncomingConnection,
                                Connected_AcrIncomingConnection_OnSignalIncomingConnection,
                                stateConnected_AcrIncomingConnection);
                stateConnected_AcrIncomingConnection.AddTransitionFn(EventIds.SignalStopListenersWithDelayTimerFired,
                                Generic_IncomingConnection_OnSignalStopListenersWithDelayTimerFired,
                                stateIdle);
                stateConnected_AcrIncomingConnection.AddTransitionFn(EventIds.SignalDisconnected,
                                Generic_OnSignalDisconnected,
                                stateConnected_AcrIncomingConnection);

                // add all states to the state machine
                AddState(stateShutdown);
                // Every constructed state is registered here. Adding a new state requires adding
                // it here too.
                AddState(stateIdle);
                AddState(stateListening);
                AddState(stateListening_IncomingConnection);
                AddState(stateListening_AcrTransientListening);
                AddState(stateListening_AcrIncomingConnection);
                AddState(stateConnected);
                AddState(stateConnected_AcrPermanentListening);
                AddState(stateConnected_AcrIncomingConnection);

                // Starts in Shutdown. The any-state entry handler then runs on every entry, after
                // the state's own entry handler is set up.
                SetInitialState(StateIds.Shutdown);
                AnyStateEntryHandler = GenericStateEntryHandler;
                functionTrace.Exit();
            }

            protected void GenericStateEntryHandler(FsmEvent evt,
                    FsmState currentState,
                    FsmState previousState)
            {
                FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                // Maps each FSM state to a coarse state and substate.
                // Listening_AcrTransientListening becomes Listening with Acr, and every Connected
                // variant becomes Connected with Undefined.
                StateIdsEnum currentStateEnumId = (StateIdsEnum)currentState.EnumIndex;

                StackState decodedState = StackState.Shutdown;
                ListenSubstate decodedListenSubstate = ListenSubstate.Undefined;
                bool bSkipUpdate = false;

                switch (currentStateEnumId)
                {
                    case StateIdsEnum.Connected:
                        decodedState = StackState.Connected;
                        decodedListenSubstate = ListenSubstate.Undefined;
                        break;

                    case StateIdsEnum.Connected_AcrPermanentListening:
                        decodedState = StackState.Connected;
                        decodedListenSubstate = ListenSubstate.Undefined;
                        break;

                    case StateIdsEnum.Connected_AcrIncomingConnection:
                        decodedState = StackState.Connected;
                        decodedListenSubstate = ListenSubstate.Undefined;
                        break;

                    case StateIdsEnum.Listening:
                        decodedState = StackState.Listening;
                        decodedListenSubstate = ListenSubstate.Normal;
                        break;

                    case StateIdsEnum.Listening_IncomingConnection:
                        decodedState = StackState.Listening;
                        decodedListenSubstate = ListenSubstate.Normal;
                        break;

                    case StateIdsEnum.Listening_AcrTransientListening:
                        decodedState = StackState.Listening;
                        decodedListenSubstate = ListenSubstate.Acr;
                        break;

                    case StateIdsEnum.Listening_AcrIncomingConnection:
                        decodedState = StackState.Listening;
                        decodedListenSubstate = ListenSubstate.Acr;
                        break;

                    case StateIdsEnum.Idle:
                        decodedState = StackState.Idle;
                        decodedListenSubstate = ListenSubstate.Undefined;
                        break;

                    case StateIdsEnum.Shutdown:
                        decodedState = StackState.Shutdown;
                        decodedListenSubstate = ListenSubstate.Undefined;
                        break;

                    default:
                        functionTrace.Log(FunctionTraceLevel.Error,
                            "Unknown FsmStateId EnumIndex: {0} => do nothing",
                            currentState.EnumIndex);
                        // An unknown id skips the coarse update, but the extended state below is
                        // still set from the raw index.
                        bSkipUpdate = true;
                        break;
                }

                if (!bSkipUpdate)
                {
                    functionTrace.Log(FunctionTraceLevel.Info,
                        "Translated FSM (extended) state: {0} to stack state: {1} listen substate: {2}",
                        currentStateEnumId, decodedState, decodedListenSubstate);

                    _owner.UpdateState(decodedState, decodedListenSubstate);
                }

                // Set on every entry, even when the coarse state did not change.
                _owner.UpdateExtendedState((ExtendedStackState)currentState.EnumIndex);

                functionTrace.Exit();
            }

            private void Generic_OnDefaultTransition(FsmEvent evt,
                                                FsmTransitionResult
                                                    transitionResult)
            {
                FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.AoImpacting,
                    "Event: {0} CurrentState: {1}",
                                                                    evt,
                                                                    CurrentStateName);

                functionTrace.Log(
                    FunctionTraceLevel.Info,
                    "{0} default transition => do nothing...", CurrentStateName);

                // Success with no action. The waiting caller is released with its Result still at
                // the default value.
                transitionResult.SetSuccess();

                functionTrace.Exit();
            }

            private void Generic_OnRequestShutdown(FsmEvent evt,
                                                FsmTransitionResult
                                                    transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                // The listeners go first, then the session. Both destroy calls act only on the FSM
                // thread, and their results are ignored.
                _owner.DestroyIcaListeners();
                _owner.DestroyIcaSession();

                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            private void Generic_OnRequestAdjustListenersTimeout(FsmEvent evt,
                                            FsmTransitionResult transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                FsmEventRequestAdjustListenersTimeout requestEvent =
                                            evt as FsmEventRequestAdjustListenersTimeout;
                // The new timeout applies from now, replacing whatever time the listen timer had
                // left.
                uint timeout = requestEvent.Timeout;
                functionTrace.Log("Timeout: {0}", timeout);

                bool bResult = _listenTimer.Change(StackManager.TimeoutToInt(timeout),
                                                    Timeout.Infinite);

                requestEvent.Result = bResult;

                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            private void Generic_Listening_OnRequestStartListeners(FsmEvent evt,
                                                        FsmTransitionResult
                                                            transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                FsmEventRequestStartListeners requestEvent =
                    evt as FsmEventRequestStartListeners;

                // Cancels and destroys the current listeners before creating new ones, so the
                // ports are free again.
                _owner.CancelListeners();
                _owner.DestroyIcaListeners();
                // When the cancel-delay feature is on, a pending delayed stop is disarmed and
                // marked inactive so that it cannot tear down the new listeners.
                if (PorticaService.CleanupSessionListenersCancelDelay > 0)
                {
                    _stopListenersWithDelayTimer.Change(Timeout.Infinite,
                                            Timeout.Infinite);
                    _bStopListenersWithDelayTimerActive = false;
                }
                // A 200 ms pause on the FSM thread between destroying and recreating the
                // listeners. Other queued events wait during it.
                System.Threading.Thread.Sleep(200);
                // Rebuilds from current policy. The listen timer is armed only after the listeners
                // exist.
                bool bResult = _owner.CreateIcaListeners();

                if (bResult)
                {
                    uint timeout = requestEvent.Timeout;
                    functionTrace.Log("Timeout: {0}", timeout);

                    _listenTimer.Change(StackManager.TimeoutToInt(timeout),
                                        Timeout.Infinite);
                }

                if (bResult)
                {
                    requestEvent.Result = 0;
                    transitionResult.SetSuccess();
                }
                else
                {
                    // Failure reports StartListenersFailed and takes the failure target, which is
                    // Idle.
                    requestEvent.Result = StartListenersFailed;
                    transitionResult.SetFailureGoingToErrorState();
                }

                functionTrace.Exit();
            }

            private void Generic_Listening_IncomingConnection_OnRequestStartListeners(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                FsmEventRequestStartListeners requestEvent =
                    evt as FsmEventRequestStartListeners;

                functionTrace.Log(FunctionTraceLevel.Error,
                    "Unexpected request to start listener(s) while processing incoming connection => do nothing");
                EventLog.ObrotroProvider.EventWriteEventStartListeningRequestWhileProcessingIncomingConnection("");
                // The request is refused with StartListenersBusy, and the FSM stays in the
                // incoming-connection state.
                requestEvent.Result = StartListenersBusy;
                transitionResult.SetSuccess();

                functionTrace.Exit();
            }

            private void Generic_OnRequestStop(FsmEvent evt,
                                                FsmTransitionResult
                                                    transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                FsmEventRequestStop requestEvent =
                    evt as FsmEventRequestStop;

                // The session is destroyed only when the listener destroy succeeded, that is, when
                // the call runs on the FSM thread.
                bool bResult = _owner.DestroyIcaListeners();

                if (bResult)
                {
                    bResult = _owner.DestroyIcaSession();
                }

                requestEvent.Result = bResult;

                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            private void Generic_OnRequestStopListeners(FsmEvent evt,
                                                FsmTransitionResult
                                                    transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                FsmEventRequestStopListeners requestEvent =
                    evt as FsmEventRequestStopListeners;

                // Result is whatever DestroyIcaListeners returned.
                bool bResult = _owner.DestroyIcaListeners();

                requestEvent.Result = bResult;

                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            private void Generic_IncomingConnection_OnRequestStopListeners(
                    FsmEvent evt,
                    FsmTransitionResult transitionResult)
            {
                FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                FsmEventRequestStopListeners requestEvent = evt as
                    FsmEventRequestStopListeners;

                // Stops the listeners even during an incoming connection and logs the situation as
                // unexpected. The state then becomes Idle.
                bool bResult = _owner.DestroyIcaListeners();
                requestEvent.Result = bResult;

                functionTrace.Log(FunctionTraceLevel.Error,
                    "Unexpected request to stop listener(s) while incoming connection => attempt to continue");

                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            private void Generic_OnRequestStopListenersWithDelay(FsmEvent evt,
                                                            FsmTransitionResult
                                                                transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                FsmEventRequestStopListenersWithDelay requestEvent =
                    evt as FsmEventRequestStopListenersWithDelay;

                uint delay = requestEvent.Delay;
                // Stored in the FSM so the timer callback, running later on another thread, knows
                // whether to request ACR permanent listening.
                _bStartAcrPermanentListening = requestEvent.StartAcrPermanentListening;

                // A new request restarts the countdown from now. The pending flag is set even if
                // Change reports failure.
                bool bResult = _stopListenersWithDelayTimer.Change(
                                    StackManager.TimeoutToInt(delay),
                                    Timeout.Infinite);
                _bStopListenersWithDelayTimerActive = true;

                requestEvent.Result = bResult;

                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            private void Generic_Listening_OnRequestStopIcaSession(FsmEvent evt,
                                                    FsmTransitionResult transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                FsmEventRequestStopIcaSession requestEvent =
                    evt as FsmEventRequestStopIcaSession;

                // Result is whatever DestroyIcaSession returned.
                bool bResult = _owner.DestroyIcaSession();
                requestEvent.Result = bResult;

                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            private void Generic_IncomingConnection_OnRequestStopIcaSession(FsmEvent evt,
                                                        FsmTransitionResult transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                FsmEventRequestStopIcaSession requestEvent =
                    evt as FsmEventRequestStopIcaSession;

                bool bResult = _owner.DestroyIcaSession();
                requestEvent.Result = bResult;

                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            private void Generic_OnSignalStopListenersWithDelayTimerFired(
                         FsmEvent evt,
                         FsmTransitionResult transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                // Disarms the timer first, then destroys the listeners only if the stop is still
                // pending. For example, a start request handled after the delayed stop but before
                // the timer fired clears the flag, and the fresh listeners survive.
                _stopListenersWithDelayTimer.Change(Timeout.Infinite, Timeout.Infinite);
                if (_bStopListenersWithDelayTimerActive)
                {
                    _owner.DestroyIcaListeners();
                }
                _bStopListenersWithDelayTimerActive = false;

                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            private void Generic_IncomingConnection_OnSignalStopListenersWithDelayTimerFired(
                            FsmEvent evt,
                            FsmTransitionResult transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                // Same as the generic handler, but it also logs that listeners were destroyed
                // during an incoming connection.
                _stopListenersWithDelayTimer.Change(Timeout.Infinite, Timeout.Infinite);
                if (_bStopListenersWithDelayTimerActive)
                {
                    _owner.DestroyIcaListeners();

                    functionTrace.Log(FunctionTraceLevel.Error,
                        "Unexpected request to stop listener(s) while incoming connection => attempt to continue");
                }
                _bStopListenersWithDelayTimerActive = false;

                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            private void Generic_Connected_OnRequestStopIcaSession(FsmEvent evt,
                                                        FsmTransitionResult transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                FsmEventRequestStopIcaSession requestEvent =
                    evt as FsmEventRequestStopIcaSession;

                // Result is whatever DestroyIcaSession returned.
                bool bResult = _owner.DestroyIcaSession();
                requestEvent.Result = bResult;

                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            private void Generic_OnSignalDisconnected(FsmEvent evt,
                                                FsmTransitionResult
                                                    transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                FsmEventSignalDisconnected requestEvent =
                    evt as FsmEventSignalDisconnected;

                // Disconnect is acknowledged only. Session teardown happens through other
                // requests.
                requestEvent.Result = true;
                transitionResult.SetSuccess();
                
                functionTrace.Exit();
            }

            private void Generic_OnSignalHdxDirect(FsmEvent evt,
                                                FsmTransitionResult
                                                    transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                FsmEventSignalHdxDirect requestEvent =
                    evt as FsmEventSignalHdxDirect;
                
                // Starts HDX Direct version 2 on the FSM thread. It picks a free port from the
                // policy range, creates a dedicated HDX Direct listener, builds a STUN context
                // with a random session id, both stack handles, the username and the SSL port, and
                // starts the STUN manager.
                IntPtr stackHandle = requestEvent.Stack;
                uint version = requestEvent.version;
                functionTrace.Log(FunctionTraceLevel.Info,
                        "StackHandleAtGeneric_OnSignalHdxDirect: {0}", stackHandle);
                // Defaults matching GetHdxDirectPortRange, which overwrites them anyway.
                ushort min = 55000;
                ushort max = 55250;
                _owner.GetHdxDirectPortRange(ref min, ref max);
                lock (_owner._lock)
                {
                    // GetHdxDirectListenerPort enumerates the list, so an empty list is created
                    // first in case listeners were destroyed.
                    if (_owner._icaListeners == null)
                    {
                        _owner._icaListeners = new List<IcaListener>();
                    }
                }
                ushort hdxDirectListenerPort = _owner.GetHdxDirectListenerPort(min, max);
                functionTrace.Log(FunctionTraceLevel.Info,
                        "HDX Direct Listener Port: {0}", hdxDirectListenerPort);
                // Starts from the full config, then forces the TdIca driver and the chosen port
                // onto PD 0.
                WSCONFIGW config = _owner.CreateConfig();
                config.Pd[0].Create.PdName = "TdIca";
                config.Pd[0].Create.PdDll = "TdIca";
                config.Pd[0].Create.PortNumber = hdxDirectListenerPort;

                IcaListener ts = new IcaListener();
                // Marked before creation so KillDummyThread and the port search recognise this
                // listener.
                ts.IsHdxDirectListener = true;
                
                if (ts.CreateHdxDirectListener(config))
                {
                    functionTrace.Log("Succeeded to create HdxDirect Listener with port: {0}", hdxDirectListenerPort);
                    // Appended under _lock because other threads enumerate the list.
                    lock (_owner._lock)
                    {
                        _owner._icaListeners.Add(ts);
                    }
                    _owner.HdxDirectListenerCreated = true;
                }
                functionTrace.Log(FunctionTraceLevel.Info,
                  "StackHandleAtGeneric_OnSignalHdxDirect: StackHandle {0}, ListenerHandle {1}",
                  stackHandle, ts.IcaListenerStackHandle);
                StunManager.STUN_USER_CONTEXT UserCtx = new
                    StunManager.STUN_USER_CONTEXT();

                // Version 1 uses TurnHelp. Version 2 uses DirectOnly, unless the registry forces
                // ExternalOnly. Any other version is logged and sent on as version 1.
                if (version == 1)
                {
                    UserCtx.PolicyFlags = StunPolicyTurnHelp;
                }
                else if (version == 2)
                {
                    UserCtx.PolicyFlags = StunPolicyDirectOnly;

                    //check to see if the STUN is forced to external only mode
                    using (var hdxDirect = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\Terminal Server\Wds\icawd\HdxDirect"))
                    {
                        // Only a ForceHdxDirectV2 DWORD above zero switches version 2 to
                        // ExternalOnly. A missing key or value keeps DirectOnly.
                        if (hdxDirect != null)
                        {
                            object forceHdxDirectV2 = hdxDirect.GetValue("ForceHdxDirectV2");
                            if (forceHdxDirectV2 != null && hdxDirect.GetValueKind("ForceHdxDirectV2") == RegistryValueKind.DWord)
                            {
                                int y = (int)forceHdxDirectV2;
                                if (y > 0)
                                {
                                    UserCtx.PolicyFlags = StunPolicyExternalOnly;
                                }
                                functionTrace.Log(FunctionTraceLevel.Info, "HdxDirect V2 forcing to External Only {0}", y);
                            }
                        }
                    }
                }
                else
                {
                    functionTrace.Log(FunctionTraceLevel.Info, "Incorrect HdxDirect version. Defaulting to 1");
                    version = 1;
                }

                Guid guid = Guid.NewGuid();
                // The "N" format yields 32 hex digits without hyphens.
                string stunGuidString = guid.ToString("N");
               
                byte[] stunGuid = new byte[64];
                for (int i = 0; i < 64; i++)
                {
                    stunGuid[i] = 0;
                }

                // The 32 UTF-8 bytes fill the first half of the 64-byte StunGuid, and the rest
                // stays zero.
                byte[] stunGuidStringBuf = Encoding.UTF8.GetBytes(stunGuidString);

                for (int i = 0; i < stunGuidStringBuf.Length; i++)
                {
                    stunGuid[i] = stunGuidStringBuf[i];
                }
                UserCtx.StunGuid = stunGuid;

                // Links the STUN context to the new listener's stack as well as the existing
                // connection stack.
                UserCtx.ListenerStackhandle = ts.IcaListenerStackHandle; 

                UserCtx.ConnectionStackhandle = stackHandle;

                UserCtx.socket = 0;
                UserCtx.StunCleanupCompleteEvent = IntPtr.Zero;
                UserCtx.DisconnectEvent = IntPtr.Zero;
                UserCtx.version = version;

                // Same 512-byte UTF-16 username buffer as version 1. A name over 256 characters
                // throws here.
                byte[] buf = new byte[512];
                Encoding.Unicode.GetBytes(requestEvent.username, 0,
                    requestEvent.username.Length, buf, 0);
                UserCtx.username = buf;

                // get SSL port number from the registry
                using (var icawd = Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control\Terminal Server\Wds\icawd"))
                {
                    // As in version 1, SSLPort is read without checking SSLEnabled, and
                    // privatePort stays 0 when it is absent.
                    if (icawd != null)
                    {
                        object sslPort = icawd.GetValue("SSLPort");
                        if (sslPort != null && icawd.GetValueKind("SSLPort") == RegistryValueKind.DWord)
                        {
                            int x = (int)sslPort;
                            UserCtx.privatePort = x;
                            functionTrace.Log(FunctionTraceLevel.Info, "SSL Port is set to {0}", x);
                        }
                        else
                        {
                            functionTrace.Log(FunctionTraceLevel.Info, "Failed to query regisrty to get SSL Port");
                        }
                    }
                    else
                    {
                        functionTrace.Log(FunctionTraceLevel.Info,
                            "Failed to query regisrty location System\\CurrentControlSet\\Control\\Terminal Server\\Wds\\icawd");
                    }
                }
                functionTrace.Log(FunctionTraceLevel.Info, "Initiating HdxDirect: SID {0} Version {1} PolicyFlags {2}", stunGuidString, UserCtx.version, UserCtx.PolicyFlags);
                // Runs the blocking native start on the FSM thread. Its failures are logged
                // inside, and the flag below is set regardless.
                _owner.InitializeStunManager(UserCtx);

                _owner.HdxDirectTriggered = true;
                // Result is set to true here no matter how the STUN start went.
                requestEvent.Result = true;
                transitionResult.SetSuccess();
                
                functionTrace.Exit();
            }

            private void Shutdown_OnRequestStartup(FsmEvent evt,
                                                FsmTransitionResult
                                                    transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                FsmEventRequestStartup requestEvent =
                    evt as FsmEventRequestStartup;

                // Records the FSM thread id. DestroyIcaListeners and DestroyIcaSession compare
                // against it and refuse to run on any other thread.
                _owner._fsmThreadId = Thread.CurrentThread.ManagedThreadId;

                requestEvent.Result = true;
                transitionResult.SetSuccess();
                
                functionTrace.Exit();
            }

            private void Idle_EntryHandler(FsmEvent evt,
                                            FsmState previousState)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                // A 10 ms one-shot timer starts listening from a timer thread soon after Idle is
                // entered, instead of inside the entry handler.
                if (_owner._autoListen)
                {
                    _autoListenTimer.Change(10,
                                            Timeout.Infinite);
                }

                functionTrace.Exit();
            }

            private void Idle_LeaveHandler(FsmEvent evt,
                                            FsmState nextState)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                // Disarmed on leaving Idle so that the timer cannot request listeners once the
                // stack is busy.
                if (_owner._autoListen)
                {
                    _autoListenTimer.Change(Timeout.Infinite,
                                            Timeout.Infinite);
                }

                functionTrace.Exit();
            }

            private void Idle_OnRequestStartListeners(FsmEvent evt,
                                                FsmTransitionResult
                                                    transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                FsmEventRequestStartListeners requestEvent =
                    evt as FsmEventRequestStartListeners;

                // A pending delayed stop is cancelled so it cannot destroy the listeners created
                // next.
                if (PorticaService.CleanupSessionListenersCancelDelay > 0)
                {
                    _stopListenersWithDelayTimer.Change(Timeout.Infinite,
                                            Timeout.Infinite);
                    _bStopListenersWithDelayTimerActive = false;
                }
                // No cancel or pause is needed here. CreateIcaListeners itself destroys any
                // listeners left over.
                bool bResult = _owner.CreateIcaListeners();
                if (bResult)
                {
                    uint timeout = requestEvent.Timeout;
                    functionTrace.Log("Timeout: {0}", timeout);

                    _listenTimer.Change(StackManager.TimeoutToInt(timeout),
                                        Timeout.Infinite);
                }

                if (bResult)
                {
                    requestEvent.Result = 0;
                }
                else
                {
                    requestEvent.Result = StartListenersFailed;
                }

                if (bResult)
                {
                    transitionResult.SetSuccess();
                }
                else
                {
                    transitionResult.SetFailureGoingToErrorState();
                }

                functionTrace.Exit();
            }

            private void Idle_OnRequestStartAcrTransientListening(FsmEvent evt,
                                                FsmTransitionResult
                                                    transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                FsmEventRequestStartAcrTransientListening requestEvent =
                                    evt as FsmEventRequestStartAcrTransientListening;

                // Unlike the normal start from Idle, this path leaves any pending delayed stop
                // armed.
                bool bResult = _owner.CreateIcaListeners();
                if (bResult)
                {
                    uint timeout = requestEvent.Timeout;
                    functionTrace.Log("Timeout: {0}", timeout);

                    _listenTimer.Change(StackManager.TimeoutToInt(timeout),
                                        Timeout.Infinite);
                }

                if (bResult)
                {
                    requestEvent.Result = 0;
                }
                else
                {
                    requestEvent.Result = StartListenersFailed;
                }

                if (bResult)
                {
                    transitionResult.SetSuccess();
                }
                else
                {
                    transitionResult.SetFailureGoingToErrorState();
                }

                functionTrace.Exit();
            }

            private void Listening_EntryHandler(FsmEvent evt,
                                                FsmState previousState)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                // Records listening start only when coming from a non-listening state, so moves
                // between listening substates do not repeat it.
                if (!IsListeningState(previousState.EnumIndex))
                {
                    CDE.IcaStressEvent.StartListeningComplete(0);
                }

                functionTrace.Exit();
            }

            private void Listening_LeaveHandler(FsmEvent evt,
                                                FsmState nextState)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                // The listen timer is stopped only when leaving the listening family. Moving
                // between listening substates keeps its countdown running.
                if (!IsListeningState(nextState.EnumIndex))
                {
                    _listenTimer.Change(Timeout.Infinite,
                                        Timeout.Infinite);
                    CDE.IcaStressEvent.StopListeningComplete(0);
                }

                functionTrace.Exit();
            }

            private void Listening_OnRequestStartAcrTransientListening(FsmEvent evt,
                                                    FsmTransitionResult
                                                        transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                FsmEventRequestStartAcrTransientListening requestEvent =
                                    evt as FsmEventRequestStartAcrTransientListening;

                uint timeout = requestEvent.Timeout;
                functionTrace.Log("Timeout: {0}", timeout);

                // Keeps the existing listeners and only rearms the timer. A failed Change reports
                // StartListenersFailed, but the transition still succeeds.
                if (_listenTimer.Change(StackManager.TimeoutToInt(timeout),
                                        Timeout.Infinite))
                {
                    requestEvent.Result = 0;
                }
                else
                {
                    requestEvent.Result = StartListenersFailed;
                }

                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            private void Listening_OnSignalIncomingConnection(FsmEvent evt,
                                            FsmTransitionResult
                                                transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                // Only the state changes, to Listening_IncomingConnection. Nothing is written back
                // into the event.
                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            private void Listening_OnSignalListenTimerFired(FsmEvent evt,
                                            FsmTransitionResult
                                                transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                // The timer callback has already cancelled the listeners. This disposes them, and
                // the FSM goes to Idle.
                _owner.DestroyIcaListeners();

                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            private void Listening_IncomingConnection_EntryHandler(FsmEvent evt,
                                                FsmState previousState)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                // Same start bookkeeping as Listening_EntryHandler. It is skipped when the
                // previous state was already a listening state.
                if (!IsListeningState(previousState.EnumIndex))
                {
                    CDE.IcaStressEvent.StartListeningComplete(0);
                }

                functionTrace.Exit();
            }

            private void Listening_IncomingConnection_LeaveHandler(
                    FsmEvent evt,
                    FsmState nextState)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                // Leaving for Connected stops the listen timer and records that listening has
                // stopped.
                if (!IsListeningState(nextState.EnumIndex))
                {
                    _listenTimer.Change(Timeout.Infinite,
                                        Timeout.Infinite);
                    CDE.IcaStressEvent.StopListeningComplete(0);
                }

                functionTrace.Exit();
            }

            private void Listening_IncomingConnection_OnSignalConnected(
                                                FsmEvent evt,
                                                FsmTransitionResult
                                                    transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                FsmEventSignalConnected requestEvent =
                    evt as FsmEventSignalConnected;

                requestEvent.Result = true;
                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            private void Listening_IncomingConnection_OnSignalConnectedWithAcrEnabled(FsmEvent evt,
                                                FsmTransitionResult
                                                    transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                FsmEventSignalConnectedWithAcrEnabled requestEvent =
                    evt as FsmEventSignalConnectedWithAcrEnabled;

                requestEvent.Result = true;
                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            private void Listening_IncomingConnection_OnSignalIncomingConnection(
                    FsmEvent evt,
                    FsmTransitionResult transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                functionTrace.Log(FunctionTraceLevel.Error,
                    "Incoming connection in Listening_IncomingConnection is unexpected");

                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            private void Listening_IncomingConnection_OnSignalIncomingConnectionAborted(
                                                FsmEvent evt,
                                                FsmTransitionResult
                                                    transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                FsmEventSignalIncomingConnectionAborted requestEvent =
                            evt as FsmEventSignalIncomingConnectionAborted;
                requestEvent.Result = true;
                // A normal abort returns to Listening. A duplicate takes the failure target, which
                // is this same state, so the original incoming connection keeps being processed.
                if (!requestEvent.DuplicateConnection)
                {
                    transitionResult.SetSuccess();
                }
                else
                {
                    functionTrace.Log(FunctionTraceLevel.Error,
                        "Duplicate connection is found, do not do state transition!");
                    transitionResult.SetFailureGoingToErrorState();
                }

                functionTrace.Exit();
            }

            private void Listening_IncomingConnection_OnSignalListenTimerFired(
                                                FsmEvent evt,
                                                FsmTransitionResult
                                                    transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                // The timeout is postponed by 5 seconds instead of destroying listeners
                // mid-connection. It repeats every 5 seconds until the state changes.
                _listenTimer.Change(5000,
                    Timeout.Infinite);

                transitionResult.SetSuccess();
                functionTrace.Exit();
            }
            private void Listening_AcrTransientListening_EntryHandler(FsmEvent evt,
                                        FsmState previousState)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                if (!IsListeningState(previousState.EnumIndex))
                {
                    CDE.IcaStressEvent.StartListeningComplete(0);
                }

                functionTrace.Exit();
            }

            private void Listening_AcrTransientListening_LeaveHandler(
                    FsmEvent evt,
                    FsmState nextState)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                if (!IsListeningState(nextState.EnumIndex))
                {
                    _listenTimer.Change(Timeout.Infinite,
                                        Timeout.Infinite);
                    CDE.IcaStressEvent.StopListeningComplete(0);
                }

                functionTrace.Exit();
            }

            private void Listening_AcrTransientListening_OnSignalIncomingConnection(FsmEvent evt,
                                                FsmTransitionResult
                                                    transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                FsmEventSignalIncomingConnection requestEvent =
                    evt as FsmEventSignalIncomingConnection;
                // Marks the connection as not a permanent-listening ACR reconnection.
                // ProcessAcceptConnection reads this when a session already exists.
                requestEvent.ValidAcrPermanentListeningConnection = false;
                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            private void Listening_AcrTransientListening_OnSignalListenTimerFired(
                                                FsmEvent evt,
                                                FsmTransitionResult
                                                    transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                // Transient ACR listening expired, so the listeners are destroyed and the FSM goes
                // to Idle.
                _owner.DestroyIcaListeners();

                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            private void Listening_AcrIncomingConnection_EntryHandler(FsmEvent evt,
                                                FsmState previousState)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                if (!IsListeningState(previousState.EnumIndex))
                {
                    CDE.IcaStressEvent.StartListeningComplete(0);
                }

                functionTrace.Exit();
            }

            private void Listening_AcrIncomingConnection_LeaveHandler(
                    FsmEvent evt,
                    FsmState nextState)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                if (!IsListeningState(nextState.EnumIndex))
                {
                    _listenTimer.Change(Timeout.Infinite,
                                        Timeout.Infinite);
                    CDE.IcaStressEvent.StopListeningComplete(0);
                }

                functionTrace.Exit();
            }

            private void Listening_AcrIncomingConnection_OnSignalListenTimerFired(FsmEvent evt,
                                                FsmTransitionResult
                                                    transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                // Like the plain incoming-connection case, the timeout is pushed back by 5 seconds
                // while the reconnection is in progress.
                _listenTimer.Change(5000,
                                    Timeout.Infinite);

                functionTrace.Exit();
            }

            private void Listening_AcrIncomingConnection_OnSignalConnected(FsmEvent evt,
                                                FsmTransitionResult
                                                    transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                FsmEventSignalConnected requestEvent =
                    evt as FsmEventSignalConnected;

                requestEvent.Result = true;
                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            private void Listening_AcrIncomingConnection_OnSignalConnectedWithAcrEnabled(FsmEvent evt,
                                                FsmTransitionResult
                                                    transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                FsmEventSignalConnectedWithAcrEnabled requestEvent =
                    evt as FsmEventSignalConnectedWithAcrEnabled;

                requestEvent.Result = true;
                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            private void Listening_AcrIncomingConnection_OnSignalIncomingConnection(FsmEvent evt,
                                                FsmTransitionResult
                                                    transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                functionTrace.Log(FunctionTraceLevel.Error,
                    "Incoming connection in Listening_AcrIncomingConnection is unexpected");

                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            private void Listening_AcrIncomingConnection_OnSignalIncomingConnectionAborted(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                // The aborted reconnection's session is destroyed, and the FSM returns to
                // transient ACR listening.
                _owner.DestroyIcaSession();

                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            private void Connected_OnRequestStartAcrPermanentListening(FsmEvent evt,
                                                                FsmTransitionResult
                                                                    transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                FsmEventRequestStartAcrPermanentListening requestEvent =
                                            evt as FsmEventRequestStartAcrPermanentListening;

                // Creates listeners without arming the listen timer. On failure
                // StartListenersFailed is reported and the state stays Connected.
                bool bResult = _owner.CreateIcaListeners();

                if (bResult)
                {
                    requestEvent.Result = 0;
                }
                else
                {
                    requestEvent.Result = StartListenersFailed;
                }

                if (bResult)
                {
                    transitionResult.SetSuccess();
                }
                else
                {
                    transitionResult.SetFailureGoingToErrorState();
                }

                functionTrace.Exit();
            }

            private void Connected_OnSignalIncomingConnection(FsmEvent evt,
                                                            FsmTransitionResult
                                                                transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                FsmEventSignalIncomingConnection requestEvent =
                    evt as FsmEventSignalIncomingConnection;
                // Marks the connection invalid, so ProcessAcceptConnection closes it as a
                // duplicate.
                requestEvent.ValidAcrPermanentListeningConnection = false;
                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            private void Connected_AcrPermanentListening_OnSignalIncomingConnection(
                                                            FsmEvent evt,
                                                            FsmTransitionResult
                                                                transitionResult)
            {
                FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                FsmEventSignalIncomingConnection requestEvent = evt as FsmEventSignalIncomingConnection;

                // Decides whether a connection arriving during permanent ACR listening is a
                // reconnection. The client must report auto-reconnect, it must not be a secondary
                // MSI stream, and its ACR cookie must validate. A valid reconnection disconnects
                // the old session, waits for the console to clean up, destroys the old session,
                // then prepares the new connection.
                IcaClientStack icaClientStack = requestEvent.Stack;
                bool bIsAutoReconnect = false; //default false

                PICADDAPI_CONFIG config = new PICADDAPI_CONFIG();
                // If the client data cannot be read, auto-reconnect is assumed false and the
                // connection is rejected.
                if (icaClientStack.GetClientData(ref config))
                {
                    bIsAutoReconnect = config.IsAutoReconnect;
                    functionTrace.Log(FunctionTraceLevel.Info,
                        "Successfully retrieved Stack Client Config with IsAutoReconnect: {0}",
                        bIsAutoReconnect);
                }
                else // stack.GetClientData(...) failed
                {
                    functionTrace.Log(FunctionTraceLevel.Error,
                        "Failed to retrieve Stack Client Config => assuming IsAutoReconnect to be false");

                }
                CAP_MULTI_STREAM_ICA capMsi = new CAP_MULTI_STREAM_ICA();
                // The query's result is ignored. On failure the struct stays all-zero, which reads
                // as no MSI flags.
                StackManager.QueryMultiStreamCapabilities(icaClientStack, ref capMsi);

                functionTrace.Log(FunctionTraceLevel.Info,
                    "Retrieved MSI capabilities IcaClientFlags: 0x{0:X8} ClientBrFlags: 0x{1:X8} ServerBrFlags: 0x{2:X8} ServerFlags: 0x{3:X8}",
                    capMsi.IcaClientFlags, capMsi.ClientBrFlags, capMsi.ServerBrFlags, capMsi.ServerFlags);

                // Flag bits are tested in IcaClientFlags.
                bool isMsiClientFlagsMsiEnabled = false;

                // MSI_ENABLED - 0x02
                if ((capMsi.IcaClientFlags & 2) != 0)
                {
                    functionTrace.Log(FunctionTraceLevel.Info,
                        "Client MSI capability flag MSI_ENABLED is true");
                    isMsiClientFlagsMsiEnabled = true;
                }

                // Same test for the secondary-stream bit.
                bool isMsiClientFlagsSecondaryStream = false;

                // SECONDARY_STREAM - 0x04
                if ((capMsi.IcaClientFlags & 4) != 0)
                {
                    functionTrace.Log(FunctionTraceLevel.Info,
                        "Client MSI capability flag SECONDARY_STREAM is true");
                    isMsiClientFlagsSecondaryStream = true;
                }

                bool bCheckIfValidConnection = false;
                bool bValidAcrConnection = false;
                // Cases with auto-reconnect: flags 0 checks the cookie, 2 (MSI only) checks it, 6
                // (MSI plus secondary) skips it, and 4 without MSI checks it. Only a secondary
                // stream of an MSI client is excluded.
                if (bIsAutoReconnect)
                {
                    if (!isMsiClientFlagsMsiEnabled || (isMsiClientFlagsMsiEnabled && !isMsiClientFlagsSecondaryStream))
                    {
                        bCheckIfValidConnection = true;
                        functionTrace.Log(FunctionTraceLevel.Info,
                            "CheckIfValidAcrConnection is true => proceed to check for valid ACR connection");
                    }
                } // end if (bIsAutoReconnect ...)
                ACRCOOKIE cookie;
                // The cookie is read only when the checks above passed, and its validity is
                // decided by the owner's Acr helper.
                if (bCheckIfValidConnection && Obrotro.Portica.Acr.GetCookie(icaClientStack, out cookie))
                {
                    bValidAcrConnection = _owner.Acr.CheckIfValidConnection(ref cookie);
                    functionTrace.Log(FunctionTraceLevel.Info,
                                "ValidAcrConnection is true => proceed with ACR reconnection");
                }





                if (bValidAcrConnection)
                {
                    bool shouldWaitForCleanupSessionCompletedEvent = false;

                    // The console session's FSM is used to wait for cleanup of the old remote
                    // session.
                    WinBaseFsm consoleWinFsm = Singleton<SessionManager>.Instance.RetrieveConsoleWinFsm();
                    if (consoleWinFsm != null)
                    {
                        // Reset before the disconnect is raised, so an earlier completion is not
                        // mistaken for this one.
                        consoleWinFsm.ResetCleanupSessionCompletedEvent();

                        // Waiting on cleanup applies only when the console FSM is in a
                        // RemoteConsole state. Otherwise a fixed 2-second pause is used.
                        if (consoleWinFsm.CurrentStateName.StartsWith("RemoteConsole")) 
                        {
                            shouldWaitForCleanupSessionCompletedEvent = true;
                        }
                        else 
                        {
                            functionTrace.Log(FunctionTraceLevel.Info,
                                "Unexpected: console session is not RemoteConsole => attempt to recover");
                        }
                    }
                    else 
                    {
                        functionTrace.Log(FunctionTraceLevel.Info,
                            "Unexpected: console session could not be found => attempt to recover");
                    }

                    functionTrace.Log(FunctionTraceLevel.Info, "Valid ACR connection");
                    functionTrace.Log(FunctionTraceLevel.Info,
                        "Trigger disconnect for ACR reconnection (best effort)");

                    // Raised directly on the FSM thread, so subscribers run synchronously before
                    // the wait below.
                    _owner.IcaDisconnect(
                        new BrokenCnxnArgs(
                        BROKENCLASS.DisconnectForAcrReconnection));

                    if (consoleWinFsm != null)
                    {
                        if (shouldWaitForCleanupSessionCompletedEvent)
                        {                        
                            functionTrace.Log(FunctionTraceLevel.Info,
                                "Begin to wait 60 seconds for RemoteConsole to be disconnected (in chunks of 1 second)");

                            bool completed = false;
                            try {
                                // The event may not be set in all hotfixes... that's why we wait
                                // in 1-second chunks for 60 seconds...
                                int timeout = 60;    // 60 seconds...
                                // Up to sixty 1-second waits. After each one the transport events
                                // queued for the FSM are discarded, and the loop ends early once
                                // cleanup completes.
                                for (int i = 0; i < timeout; i++) {
                                    functionTrace.Log(FunctionTraceLevel.Info,
                                        "Waiting 1 second for timeout chunk number: {0}",
                                        i);
                                    completed = consoleWinFsm.CleanupSessionCompletedEvent.WaitOne(1000);

                                    DiscardInapplicableFsmEventsDuringAcrReconnection();

                                    if (completed) 
                                        break;
                                }
                            }
                            catch (Exception e) { 
                                functionTrace.Except(e);
                            }

                            functionTrace.Log(FunctionTraceLevel.Info,
                                "Finished to wait for RemoteConsole to be disconnected with {0}",
                                completed ? "success" : "failure (timeout)");
                        }
                        else
                        {
                            // wait for *at least* 2 seconds...
                            functionTrace.Log(FunctionTraceLevel.Info,
                                "Safeguard: begin to wait 2 seconds because attempt to recover from unexpected console session not being RemoteConsole"); 
                            // Fixed pause used when the console FSM exists but is not in a
                            // RemoteConsole state.
                            Thread.Sleep(2000);
                            functionTrace.Log(FunctionTraceLevel.Info,
                                "Safeguard: finished to wait 2 seconds because attempt to recover from unexpected console session not being RemoteConsole");
                        }
                    }
                    else
                    {
                        // wait for *at least* 2 seconds...
                        functionTrace.Log(FunctionTraceLevel.Info,
                            "Safeguard: begin to wait 2 seconds because attempt to recover from unexpected console session could not be found");
                        // Fixed pause used when no console FSM was found.
                        Thread.Sleep(2000);
                        functionTrace.Log(FunctionTraceLevel.Info,
                            "Safeguard: finished to wait 2 seconds because attempt to recover from unexpected console session could not be found");
                    }

                    // The old session is destroyed only after the wait, so its cleanup runs before
                    // the new connection takes over.
                    _owner.DestroyIcaSession();
                    requestEvent.Connection.SetAsXdIcaConnection();
                    // Sends the environment data again on the reconnecting stack, as the normal
                    // accept path does before ConnectionAccept.
                    _owner.VerifyVcWhiteListPolicyAndSendIoctlToInitializeVcList(icaClientStack);
                }
                else
                {
                    functionTrace.Log(FunctionTraceLevel.Info, "Not a valid ACR connection");
                }

                // ProcessAcceptConnection reads this after the wait to choose between the ACR
                // hand-off and duplicate rejection.
                requestEvent.ValidAcrPermanentListeningConnection =
                                        bValidAcrConnection;

                // An invalid connection takes the failure target, so the FSM stays in permanent
                // ACR listening.
                if (bValidAcrConnection)
                {
                    transitionResult.SetSuccess();
                }
                else
                {
                    transitionResult.SetFailureGoingToErrorState();
                }

                functionTrace.Exit();
            }

            /// <summary>
            /// Discards queued events that no longer apply once RemoteConsole
            /// is being disconnected for ACR reconnection.
            /// </summary>
            private void DiscardInapplicableFsmEventsDuringAcrReconnection()
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                // Scans a snapshot of this FSM's queue and compares each event's EnumIndex against
                // three transport event values from the namespace-level EventIdsEnum.
                foreach (FsmEvent evt in EventsToArray()) {
                    int enumIndex = evt.EnumIndex;

                    if ((enumIndex == (int) Obrotro.Portica.EventIdsEnum.SessionManagerTransportRelaunchDone) ||
                        (enumIndex == (int) Obrotro.Portica.EventIdsEnum.SessionManagerTransportPostRelaunchFailed) ||
                        (enumIndex == (int) Obrotro.Portica.EventIdsEnum.SessionManagerTransportTimeWaitUpdate)) 
                    {
                        functionTrace.Log(FunctionTraceLevel.Info,
                            "Discarding queued event of type: {0}",
                            evt.GetType().Name);

                        // Discarded events stay in the queue but are marked so they are not
                        // handled.
                        evt.Discard();
                    } 
                }

                functionTrace.Exit();
            }

            private void Connected_AcrPermanentListening_OnSignalIncomingConnectionAborted(
                                                FsmEvent evt, 
                                                FsmTransitionResult
                                                    transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                // A failed accept during permanent ACR listening leaves the state unchanged.
                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            private void Connected_AcrPermanentListening_EntryHandler(FsmEvent evt,
                                                FsmState previousState)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                functionTrace.Exit();
            }

            private void Connected_AcrIncomingConnection_OnSignalConnected(
                    FsmEvent evt,
                    FsmTransitionResult transitionResult)
            {
                FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                FsmEventSignalConnected requestEvent = evt as FsmEventSignalConnected;
                // Completes the ACR reconnection as Connected. The ACR variant below goes to
                // Connected_AcrPermanentListening instead.
                requestEvent.Result = true;

                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            private void Connected_AcrIncomingConnection_OnSignalConnectedWithAcrEnabled(
                                        FsmEvent evt,
                                        FsmTransitionResult
                                            transitionResult)
            {
                FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                FsmEventSignalConnectedWithAcrEnabled requestEvent =
                    evt as FsmEventSignalConnectedWithAcrEnabled;

                requestEvent.Result = true;

                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            private void Connected_AcrIncomingConnection_OnSignalIncomingConnectionAborted(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                FsmEventSignalIncomingConnectionAborted requestEvent =
                    evt as FsmEventSignalIncomingConnectionAborted;

                // An aborted reconnection destroys the listeners and then, if that succeeded, the
                // session. The FSM then goes to Idle.
                bool result = _owner.DestroyIcaListeners();
                if (result)
                {
                    result = _owner.DestroyIcaSession();
                }

                requestEvent.Result = result;

                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            private void Connected_AcrIncomingConnection_OnSignalIncomingConnection(FsmEvent evt, FsmTransitionResult transitionResult)
            {
                FunctionTrace functionTrace =
                    FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                // A second incoming connection during a reconnection is only logged, and the state
                // does not change.
                functionTrace.Log(FunctionTraceLevel.Error,
                    "Incoming connection in Connected_AcrIncomingConnection is unexpected");

                transitionResult.SetSuccess();
                functionTrace.Exit();
            }

            protected void ListenTimerCallback(Object state)
            {
                FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());



                // Cancels the listeners immediately on the timer thread, so pending accepts end
                // before the FSM handles the timeout event.
                _owner.CancelListeners();

                FsmEventSignalListenTimerFired evt = new FsmEventSignalListenTimerFired();
                // Queued without waiting. Each listening state decides whether to destroy the
                // listeners or postpone.
                PostQueuedEvent(evt);

                // Subscribers are called on the timer thread, and this can happen before the FSM
                // has handled the event.
                if (_owner.ListenTimeout != null)
                {
                    _owner.ListenTimeout();
                }

                functionTrace.Exit();
            }

            protected void StopListenersWithDelayTimerCallback(Object state)
            {
                FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                // Cancels the listeners on the timer thread before the FSM processes the stop.
                _owner.CancelListeners();

                FsmEventSignalStopListenersWithDelayTimerFired evt =
                    new FsmEventSignalStopListenersWithDelayTimerFired();
                // Queued before the optional ACR request below, so the stop is handled first and
                // then listeners are recreated for permanent ACR listening.
                PostQueuedEvent(evt);

                if (_bStartAcrPermanentListening)
                {
                    FsmEventRequestStartAcrPermanentListening requestEvent =
                        new FsmEventRequestStartAcrPermanentListening();
                    PostQueuedEvent(requestEvent);
                }

                functionTrace.Exit();
            }

            protected void AutoListenTimerCallback(Object state)
            {
                FunctionTrace functionTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                // Starts listening only if the FSM is still in Idle. The start is requested
                // without waiting, because this runs on a timer thread.
                if (CurrentStateEnumIndex == (int)StateIdsEnum.Idle)
                {
                    _owner.StartListeners(false); // do not wait...
                }

                functionTrace.Exit();
            }

            /// <summary>
            /// True for the four states that map to StackState.Listening. Entry and leave handlers
            /// use it to detect moves into or out of that group.
            /// </summary>
            protected bool IsListeningState(int stateEnumIndex)
            {
                StateIdsEnum enumId = (StateIdsEnum)stateEnumIndex;

                switch (enumId)
                {
                    case StateIdsEnum.Listening:
                    case StateIdsEnum.Listening_IncomingConnection:
                    case StateIdsEnum.Listening_AcrTransientListening:
                    case StateIdsEnum.Listening_AcrIncomingConnection:
                        return true;

                    default:
                        return false;
                }
            }
        }

        // HDX Direct
        public bool HdxDirectListenerCreated
        {
            // Set by Generic_OnSignalHdxDirect after its listener is created.
            get
            {
                return _hdxDirectListenerCreated;
            }
            set 
            {
                _hdxDirectListenerCreated = value;
            }
        }

        public bool HdxDirectTriggered
        {
            // Read by KillDummyThread and set after each STUN manager start.
            get
            {
                return _hdxDirectTriggered;
            }
            set
            {
                _hdxDirectTriggered = value;
            }
        }
    }
}
