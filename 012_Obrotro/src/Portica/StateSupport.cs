using System;
using System.Reflection;
using Obrotro.Utils.Diagnostics;
using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    #region Striped

    /// <summary>
    /// Each id pairs an integer value of StateIdsEnum with the enum type itself, so ids built from
    /// different enums stay distinct even when their numbers match.
    /// </summary>
    class StateIds
    {
        public static readonly FsmStateId Initial = new FsmStateId((int)StateIdsEnum.Initial, typeof(StateIdsEnum));
        public static readonly FsmStateId Final = new FsmStateId((int)StateIdsEnum.Final, typeof(StateIdsEnum));

        public static readonly FsmStateId ConsoleLoggedOut = new FsmStateId((int)StateIdsEnum.ConsoleLoggedOut, typeof(StateIdsEnum));
        public static readonly FsmStateId ConsoleLoggedOn = new FsmStateId((int)StateIdsEnum.ConsoleLoggedOn, typeof(StateIdsEnum));
        public static readonly FsmStateId ConsoleLocked = new FsmStateId((int)StateIdsEnum.ConsoleLocked, typeof(StateIdsEnum));
        public static readonly FsmStateId ConsoleLockPending = new FsmStateId((int)StateIdsEnum.ConsoleLockPending, typeof(StateIdsEnum));
        public static readonly FsmStateId ConsoleDisconnected = new FsmStateId((int)StateIdsEnum.ConsoleDisconnected, typeof(StateIdsEnum));
        public static readonly FsmStateId ConsoleLoggingOff = new FsmStateId((int)StateIdsEnum.ConsoleLoggingOff, typeof(StateIdsEnum));

        public static readonly FsmStateId RemoteConsoleLoggedOut = new FsmStateId((int)StateIdsEnum.RemoteConsoleLoggedOut, typeof(StateIdsEnum));
        public static readonly FsmStateId RemoteConsoleLoggedOn = new FsmStateId((int)StateIdsEnum.RemoteConsoleLoggedOn, typeof(StateIdsEnum));
        public static readonly FsmStateId RemoteConsoleLocked = new FsmStateId((int)StateIdsEnum.RemoteConsoleLocked, typeof(StateIdsEnum));
        public static readonly FsmStateId RemoteConsoleReconnectLocked = new FsmStateId((int)StateIdsEnum.RemoteConsoleReconnectLocked, typeof(StateIdsEnum));
        public static readonly FsmStateId RemoteConsoleDisconnectedLoggedOut = new FsmStateId((int)StateIdsEnum.RemoteConsoleDisconnectedLoggedOut, typeof(StateIdsEnum));
        public static readonly FsmStateId RemoteConsoleDisconnectedLockPending = new FsmStateId((int)StateIdsEnum.RemoteConsoleDisconnectedLockPending, typeof(StateIdsEnum));
        public static readonly FsmStateId RemoteConsoleDisconnectedLocked = new FsmStateId((int)StateIdsEnum.RemoteConsoleDisconnectedLocked, typeof(StateIdsEnum));
        public static readonly FsmStateId RemoteConsoleLoggingOff = new FsmStateId((int)StateIdsEnum.RemoteConsoleLoggingOff, typeof(StateIdsEnum));

        public static readonly FsmStateId RemoteSessionLoggedOut = new FsmStateId((int)StateIdsEnum.RemoteSessionLoggedOut, typeof(StateIdsEnum));
        public static readonly FsmStateId RemoteSessionLoggedOn = new FsmStateId((int)StateIdsEnum.RemoteSessionLoggedOn, typeof(StateIdsEnum));
        public static readonly FsmStateId RemoteSessionLocked = new FsmStateId((int)StateIdsEnum.RemoteSessionLocked, typeof(StateIdsEnum));
        public static readonly FsmStateId RemoteSessionDisconnected = new FsmStateId((int)StateIdsEnum.RemoteSessionDisconnected, typeof(StateIdsEnum));
        public static readonly FsmStateId RemoteSessionLoggingOff = new FsmStateId((int)StateIdsEnum.RemoteSessionLoggingOff, typeof(StateIdsEnum));
    }


    /// <summary>
    /// Class encapsulating the logic for allocation and deallocation of PICA Stack states.
    /// Because PICA stack knows nothing about the console session, we monitor for 
    /// a console logon. As necessary, we will transit pica to LISTENING, ACTIVE, DISCONNECTED etc.
    /// </summary>
    class StateManager
    {
        internal static StateManager Instance
        {
            get { return Singleton<StateManager>.Instance; }
        }

        #region Members

        /// <summary>
        /// Denotes the user session on the ICA Console.
        /// </summary>
        enum RemoteConsoleUserSessionType
        {
            Console = 0,
            RemoteConsole,
            RemoteSession,
            Undefined
        }

        /// <summary>
        /// The fields below hold the only user session that is followed. Console and remote-session
        /// events are ignored unless their sid matches _remoteConsoleUserSid, and only the
        /// remote-console handlers ever set it.
        /// </summary>
        private bool _remoteConsoleUserLoggedOn;
        private string _remoteConsoleUserSid = string.Empty;
        private RemoteConsoleUserSessionType _remoteConsoleUserSessionType = RemoteConsoleUserSessionType.Undefined;

        /// <summary>
        /// This starts as Shutdown, so SetStackState with Shutdown does nothing until the stack has
        /// first moved to some other state.
        /// </summary>
        private StackManager.StackState _stackState = StackManager.StackState.Shutdown;

        /// <summary>
        /// This is derived from the stack state and the user state by RecalculateResultantState. It
        /// is then pushed to HotCache by NotifyNewState, so the two methods are always called in
        /// that order.
        /// </summary>
        private IcaStackStateEnum _resultantSdkState;

        /// <summary>
        /// This is updated only together with a stack state change. A new substate that arrives
        /// with an unchanged stack state is dropped.
        /// </summary>
        private StackManager.ListenSubstate _listenSubstate;

        /// <summary>
        /// Lock for this object.
        /// </summary>
        private readonly object _lock = new object();

        #endregion

        #region Event handlers

        /// <summary>
        /// Event handler for ConnectEvent event from the session monitor.
        /// </summary>
        /// <param name="userSid">The sid of the user logged onto the console</param>
        /// <remarks>A ConnectEvent indicates that the user has logged on.</remarks>
        public void NotifyConsoleLogon(string userSid)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Debug, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);
                {
                    // The sid stays empty until a remote-console logon or unlock sets it. Until
                    // then this check only passes for an empty userSid, and a null userSid never
                    // passes.
                    if (userSid == _remoteConsoleUserSid)
                    {
                        // The user is still the one tracked, but now at the physical console. The
                        // session type changes and the sid is kept.
                        _remoteConsoleUserSessionType = RemoteConsoleUserSessionType.Console;

                        _remoteConsoleUserLoggedOn = true;
                        RecalculateResultantState();
                        NotifyNewState();
                    }
                }
            }

            trace.Exit();
        }


        /// <summary>
        /// Event handler for UnlockEvent event from the session monitor.
        /// </summary>
        /// <param name="userSid">The sid of the user unlocked the session</param>
        /// <remarks>A UnlockEvent indicates that the user has unlocked his session.</remarks>
        public void NotifyConsoleUnlock(string userSid)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Debug, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);
                {
                    if (userSid == _remoteConsoleUserSid)
                    {
                        // Unlocking at the console also switches the tracked session to Console
                        // and marks it logged on again.
                        _remoteConsoleUserSessionType = RemoteConsoleUserSessionType.Console;

                        _remoteConsoleUserLoggedOn = true;
                        RecalculateResultantState();
                        NotifyNewState();
                    }
                }
            }

            trace.Exit();
        }


        /// <summary>
        /// Event handler for LogoffEvent from the session monitor.
        /// </summary>
        /// <param name="userSid">The sid of the user who has just logged out</param>
        /// <remarks>A LogoffEvent indicates that a user has logged off.</remarks>
        public void NotifyConsoleLogoff(string userSid)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Debug, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);
                {
                    if (userSid == _remoteConsoleUserSid)
                    {
                        // Clearing the sid means later console and remote-session events are
                        // ignored until a remote-console logon or unlock names a user again.
                        _remoteConsoleUserSid = string.Empty;
                        _remoteConsoleUserSessionType = RemoteConsoleUserSessionType.Undefined;
                        _remoteConsoleUserLoggedOn = false;
                        RecalculateResultantState();
                        NotifyNewState();
                    }
                }
            }

            trace.Exit();
        }


        /// <summary>
        /// Event handler for ConnectEvent event from the session monitor.
        /// </summary>
        /// <param name="userSid">The sid of the user who just logged on</param>
        /// <remarks>A ConnectEvent indicates that the user has logged on.</remarks>
        public void NotifyRemoteSessionLogon(string userSid)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Debug, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);

                // A remote session counts only for the user who logged on through the remote
                // console. A different user's remote session leaves the state as it is.
                if (userSid == _remoteConsoleUserSid)
                {
                    _remoteConsoleUserSessionType = RemoteConsoleUserSessionType.RemoteSession;

                    _remoteConsoleUserLoggedOn = true;
                    RecalculateResultantState();
                    NotifyNewState();
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// Event handler for UnlockEvent event from the session monitor.
        /// </summary>
        /// <param name="userSid">The sid of the user unlocked the session</param>
        /// <remarks>A UnlockEvent indicates that the user has unlocked his session.</remarks>
        public void NotifyRemoteSessionUnlock(string userSid)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Debug, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);
                {
                    if (userSid == _remoteConsoleUserSid)
                    {
                        _remoteConsoleUserSessionType = RemoteConsoleUserSessionType.RemoteSession;

                        _remoteConsoleUserLoggedOn = true;
                        RecalculateResultantState();
                        NotifyNewState();
                    }
                }
            }

            trace.Exit();
        }


        /// <summary>
        /// Event handler for LogoffEvent from the session monitor.
        /// </summary>
        /// <param name="userSid">The sid of a user who has logged off.</param>
        /// <remarks>A LogoffEvent indicates that a user has logged off.</remarks>
        public void NotifyRemoteSessionLogoff(string userSid)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Debug, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);
                if (userSid == _remoteConsoleUserSid)
                {
                    // Logging off from the remote session ends tracking for this user, the same
                    // way a console logoff does.
                    _remoteConsoleUserSid = string.Empty;

                    _remoteConsoleUserSessionType = RemoteConsoleUserSessionType.Undefined;
                    _remoteConsoleUserLoggedOn = false;
                    RecalculateResultantState();
                    NotifyNewState();
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// Event handler for ConnectEvent event from the session monitor.
        /// </summary>
        /// <param name="userSid">The sid of the user who just logged on</param>
        /// <remarks>A ConnectEvent indicates that the user has logged on.</remarks>
        public void NotifyRemoteConsoleLogon(string userSid)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Debug, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);
                {
                    // Remote-console events take the sid without comparing it. Whoever logs on or
                    // unlocks here becomes the tracked user and replaces any earlier one.
                    _remoteConsoleUserSid = userSid;
                    _remoteConsoleUserSessionType = RemoteConsoleUserSessionType.RemoteConsole;

                    _remoteConsoleUserLoggedOn = true;
                    RecalculateResultantState();
                    NotifyNewState();
                }
            }

            trace.Exit();
        }


        /// <summary>
        /// Event handler for UnlockEvent event from the session monitor.
        /// </summary>
        /// <param name="userSid">The sid of the user unlocked the session</param>
        /// <remarks>A UnlockEvent indicates that the user has unlocked his session.</remarks>
        public void NotifyRemoteConsoleUnlock(string userSid)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Debug, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);
                {
                    _remoteConsoleUserSid = userSid;
                    _remoteConsoleUserSessionType = RemoteConsoleUserSessionType.RemoteConsole;

                    _remoteConsoleUserLoggedOn = true;
                    RecalculateResultantState();
                    NotifyNewState();
                }
            }

            trace.Exit();
        }


        /// <summary>
        /// Event handler for LogoffEvent from the session monitor.
        /// </summary>
        /// <param name="userSid">The sid of the user who has just logged out</param>
        /// <remarks>A LogoffEvent indicates that a user has logged off.</remarks>
        public void NotifyRemoteConsoleLogoff(string userSid)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Debug, "UserSid: {0} RemoteConsole UserSid: {1}", userSid, _remoteConsoleUserSid);
                {
                    // This resets tracking whatever sid is passed, even one that differs from the
                    // tracked user.
                    _remoteConsoleUserSid = string.Empty;
                    _remoteConsoleUserSessionType = RemoteConsoleUserSessionType.Undefined;
                    _remoteConsoleUserLoggedOn = false;
                    RecalculateResultantState();
                    NotifyNewState();
                }
            }

            trace.Exit();
        }

        #endregion

        #region StackState

        /// <summary>
        /// Called by StackManager to notify of stackstate changes.
        /// </summary>
        /// <param name="stackState">The state that stack is moving to.</param>
        /// <param name="listenSubstate">The listen substate that stack is moving to.</param>
        public void SetStackState(StackManager.StackState stackState, StackManager.ListenSubstate listenSubstate)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug,
                                                      "Current ResultantSdkState: {0} current StackState: {1} new StackState: {2} current RemoteConsoleUserLoggedOn: {3}",
                                                      _resultantSdkState, _stackState, stackState, _remoteConsoleUserLoggedOn);
            lock (_lock)
            {
                // A repeated stack state is ignored, and no state is pushed to HotCache for it.
                // Listening followed by Listening with a new substate leaves _listenSubstate as it
                // was.
                if (stackState != _stackState)
                {
                    _stackState = stackState;
                    _listenSubstate = listenSubstate;
                    RecalculateResultantState();
                    NotifyNewState();
                }
            }

            trace.Exit();
        }
        
        #endregion

        #region Implementation

        /// <summary>
        /// Recalculate the resultant state of the stack based ion the stackstate and the console user state.
        /// </summary>
        private void RecalculateResultantState()
        {
            // Callers already hold _lock, so this method does not lock. It must only be called
            // from inside the lock.
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Debug,
                                                      "Current ResultantSdkState: {0}", _resultantSdkState);

            // Without a tracked logged-on user, the stack state alone decides the result. For
            // example, Shutdown gives Offline and Idle gives Available.
            if (_remoteConsoleUserLoggedOn)
            {
                switch(_remoteConsoleUserSessionType)
                {
                    #region Console session is logged on
                    case RemoteConsoleUserSessionType.Console:
                        //  If it is possible, Windows can logon the user and 
                        //  then errors later in the logon sequence may cause Windows extensions to 
                        //  disconnect. The pica stack may still be listening, so we have a special 
                        //  case to detect this.
                        if (_stackState == StackManager.StackState.Listening)
                        {
                            _resultantSdkState = IcaStackStateEnum.Listening;
                        }
                        else
                        {
                            _resultantSdkState = IcaStackStateEnum.ConsoleLoggedIn;
                        }
                        break;
                    #endregion

                    case RemoteConsoleUserSessionType.RemoteSession:
                        // A remote session reports Disconnected only while the stack is Idle.
                        // Every other stack state, Shutdown included, reports Active.
                        if (_stackState == StackManager.StackState.Idle)
                        {
                            _resultantSdkState = IcaStackStateEnum.Disconnected;
                        }
                        else if (_stackState == StackManager.StackState.Shutdown)
                        {
                            _resultantSdkState = IcaStackStateEnum.Active;
                        }
                        else
                        {
                            _resultantSdkState = IcaStackStateEnum.Active;
                        }
                        break;
                        
                    #region Console session is remote console - act on the StackState
                    case RemoteConsoleUserSessionType.RemoteConsole:
                        // Idle and Shutdown are handled here before the general mapping. This way
                        // Shutdown reports Active instead of the Offline it would map to.
                        if (_stackState == StackManager.StackState.Idle)
                        {
                            _resultantSdkState = IcaStackStateEnum.Disconnected;
                        }
                        else if (_stackState == StackManager.StackState.Shutdown)
                        {
                            _resultantSdkState = IcaStackStateEnum.Active;
                        }
                        else
                        {
                            _resultantSdkState = StackStateToSdkStateEquivalent(_stackState);
                            if (_resultantSdkState == IcaStackStateEnum.Listening && _listenSubstate == StackManager.ListenSubstate.Acr)
                            {
                                // Stack switched back to listening as a result of CITRIXXTS_SessionBrokerReconnect event.
                                // In fast user switching mode, if stack is in listening state and there is an idle session 
                                // on the server, confirmed that it's during reconnecting process.
                                // Report reconnecting state to CDF to put shadow session in queue.
                                _resultantSdkState = IcaStackStateEnum.Reconnecting;                       
                            }
                        }
                        break;
                    #endregion

                    #region Console user logged on but not a console user?
                    // This branch is reached for Undefined, or for any value added to the enum
                    // later, while a user is marked logged on.
                    default:
                        if (_stackState == StackManager.StackState.Idle)
                        {
                            _resultantSdkState = IcaStackStateEnum.Disconnected;
                        }
                        else
                        {
                            _resultantSdkState = IcaStackStateEnum.Active;
                        }
                        break;
                    #endregion
                }
            }
            else
            {
                // _listenSubstate is only looked at for the remote-console case. Here a Listening
                // stack always reports Listening.
                _resultantSdkState = StackStateToSdkStateEquivalent(_stackState);
            }

            trace.Exit("Recalculated ResultantSdkState: {0}", _resultantSdkState);
        }

        /// <summary>
        /// Update hotcache with new state.
        /// </summary>
        private void NotifyNewState()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Callers already hold _lock; the lock is reentrant, so taking it again costs nothing.
            // The lock keeps the two HotCache values written as one pair.
            lock (_lock)
            {
                trace.Log(FunctionTraceLevel.Debug,
                          "ResultantSdkState: {0} RemoteConsoleUserLoggedOn: {1}",
                          _resultantSdkState, _remoteConsoleUserLoggedOn);

                Singleton<HotCache>.Instance.ResultantSdkState = _resultantSdkState;
                Singleton<HotCache>.Instance.SessionLoggedOn = _remoteConsoleUserLoggedOn;
            }

            trace.Exit();
        }

        /// <summary>
        /// Convert a StackState to the equivalent SDKState constant
        /// </summary>
        private IcaStackStateEnum StackStateToSdkStateEquivalent(StackManager.StackState state)
        {
            // An unknown stack state falls through to the default and is reported as Available,
            // the same as Idle.
            var result = IcaStackStateEnum.Available;
            switch (state)
            {
                case StackManager.StackState.Idle:
                    result = IcaStackStateEnum.Available;
                    break;
                case StackManager.StackState.Listening:
                    result = IcaStackStateEnum.Listening;
                    break;
                case StackManager.StackState.Connected:
                    result = IcaStackStateEnum.Connected;
                    break;
                case StackManager.StackState.Shutdown:
                    result = IcaStackStateEnum.Offline;
                    break;
                default:
                    break;
            }
            return result;
        }

        #endregion
    }

    #endregion
}
