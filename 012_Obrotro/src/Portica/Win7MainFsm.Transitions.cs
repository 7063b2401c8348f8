/*
 * Builds the event-driven state table for the main session, console or remote. It creates
 * twenty-one FsmState objects and binds each event a state accepts to a handler method, together
 * with the state or states that event may lead to. It then adds the states and selects Initial as
 * the start. Three settings read during the build change the table's shape:
 * PorticaService.IsDelayLogoffNotificationEnabled, RemotePc.IsEnabled and
 * RemotePc.IsEnabled_SasNotification. The table reflects their values at the moment
 * InitializeStates runs. The order is fixed: create the states, register transitions and handlers,
 * add the states, set the any-state entry handler, then select the initial state.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security;
using System.Threading;

using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using Obrotro.Portica.Base;

namespace Obrotro.Portica
{
    #region Window7 Finite State Machine

    /// <summary>
    /// Window7 Main session(console or RDP) FSM
    /// </summary>
    partial class Win7MainFsm : WinBaseFsm
    {
        /// <summary>
        /// Transitions refer directly to the local FsmState objects, including states declared
        /// later in the list, so every state is created before the first AddTransitionFn call.
        /// Moving a registration above the declaration of a state it names would not compile.
        /// </summary>
        public override void InitializeStates()
        {
            // The object returned by Enter is kept so that the Exit call at the end of the method
            // closes this same trace.
            FunctionTrace aFuncTrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            //First create all the states.
            FsmState InitialState = new FsmState(StateIds.Initial, Generic_OnDefaultTransition);
            // Every state, Final included, gets the same Generic_OnDefaultTransition as its second
            // constructor argument. Only the events registered below get handlers specific to one
            // state.
            FsmState FinalState =  new FsmState(StateIds.Final, Generic_OnDefaultTransition);
            FsmState ConsoleLoggedOutState =  new FsmState(StateIds.ConsoleLoggedOut, Generic_OnDefaultTransition);
            FsmState ConsoleLoggedOnState =  new FsmState(StateIds.ConsoleLoggedOn, Generic_OnDefaultTransition);
            FsmState ConsoleLockedState =  new FsmState(StateIds.ConsoleLocked, Generic_OnDefaultTransition);
            FsmState ConsoleLockPendingState = new FsmState(StateIds.ConsoleLockPending, Generic_OnDefaultTransition);
            FsmState ConsoleDisconnectedState =  new FsmState(StateIds.ConsoleDisconnected, Generic_OnDefaultTransition);
            FsmState ConsoleLoggingOffState =  new FsmState(StateIds.ConsoleLoggingOff, Generic_OnDefaultTransition);
            // Eight RemoteConsole states follow the eight console states (Initial and Final among
            // those). The last five are RemoteSession states, a smaller group with no
            // ReconnectLocked, LockPending or disconnected-substate variants.
            FsmState RemoteConsoleLoggedOutState =  new FsmState(StateIds.RemoteConsoleLoggedOut, Generic_OnDefaultTransition);
            FsmState RemoteConsoleLoggedOnState =  new FsmState(StateIds.RemoteConsoleLoggedOn, Generic_OnDefaultTransition);
            FsmState RemoteConsoleLockedState =  new FsmState(StateIds.RemoteConsoleLocked, Generic_OnDefaultTransition);
            FsmState RemoteConsoleReconnectLockedState =  new FsmState(StateIds.RemoteConsoleReconnectLocked, Generic_OnDefaultTransition);
            FsmState RemoteConsoleDisconnectedLoggedOutState =  new FsmState(StateIds.RemoteConsoleDisconnectedLoggedOut, Generic_OnDefaultTransition);
            // This LockPending state is reached from RemoteConsoleLoggedOn on
            // RemoteConsoleDisconnect only when RemotePc.IsEnabled is false. It is also reached
            // from RemoteConsoleDisconnectedLocked on Unlock. Its Lock event leads on to
            // RemoteConsoleDisconnectedLocked.
            FsmState RemoteConsoleDisconnectedLockPendingState = new FsmState(StateIds.RemoteConsoleDisconnectedLockPending, Generic_OnDefaultTransition);
            FsmState RemoteConsoleDisconnectedLockedState =  new FsmState(StateIds.RemoteConsoleDisconnectedLocked, Generic_OnDefaultTransition);
            FsmState RemoteConsoleLoggingOffState =  new FsmState(StateIds.RemoteConsoleLoggingOff, Generic_OnDefaultTransition);
            // RemoteSession states form a separate path that is entered from Initial,
            // ConsoleLoggedOut or ConsoleDisconnected on RemoteConnect or a brokered ticket. It
            // can also be entered from Initial or RemoteSessionDisconnected on ConsoleConnect.
            FsmState RemoteSessionLoggedOutState =  new FsmState(StateIds.RemoteSessionLoggedOut, Generic_OnDefaultTransition);
            FsmState RemoteSessionLoggedOnState =  new FsmState(StateIds.RemoteSessionLoggedOn, Generic_OnDefaultTransition);
            FsmState RemoteSessionLockedState =  new FsmState(StateIds.RemoteSessionLocked, Generic_OnDefaultTransition);
            FsmState RemoteSessionDisconnectedState =  new FsmState(StateIds.RemoteSessionDisconnected, Generic_OnDefaultTransition);
            FsmState RemoteSessionLoggingOffState =  new FsmState(StateIds.RemoteSessionLoggingOff, Generic_OnDefaultTransition);

            //Process state transition function
            InitialState.AddTransitionFn(EventIds.ConsoleConnect, Initial_OnConsoleConnect, ConsoleLoggedOutState, RemoteSessionLoggedOutState);
            // ConsoleConnect, registered just above, lists two targets, ConsoleLoggedOut and
            // RemoteSessionLoggedOut. RemoteConnect lists only RemoteSessionLoggedOut, so a remote
            // connect from Initial can reach only the remote session path.
            InitialState.AddTransitionFn(EventIds.RemoteConnect, Initial_OnRemoteConnect, RemoteSessionLoggedOutState);
            // A ConsoleDisconnect arriving before any connect ends the machine in Final at once.
            InitialState.AddTransitionFn(EventIds.ConsoleDisconnect, Initial_OnConsoleDisconnect, FinalState);
            // Each of the three authenticator registration events lists Initial itself plus both
            // logged-out states as targets. Registration can therefore leave the machine in
            // Initial or move it to the console or remote session path.
            InitialState.AddTransitionFn(EventIds.AuthenticatorRegistered, Initial_OnAuthenticatorRegistered, InitialState, ConsoleLoggedOutState, RemoteSessionLoggedOutState);
            InitialState.AddTransitionFn(EventIds.SCardAuthenticatorRegistered, Initial_OnSCardAuthenticatorRegistered, InitialState, ConsoleLoggedOutState, RemoteSessionLoggedOutState);
            InitialState.AddTransitionFn(EventIds.AADAuthenticatorRegistered, Initial_OnAADAuthenticatorRegistered, InitialState, ConsoleLoggedOutState, RemoteSessionLoggedOutState);           
            // A brokered remote session ticket has a single target and always moves Initial to
            // RemoteSessionLoggedOut.
            InitialState.AddTransitionFn(EventIds.BrokeredRemoteSessionTicket, Initial_OnBrokeredRemoteSessionTicket, RemoteSessionLoggedOutState);
            // Power, shutdown and CtrlAltDel events are accepted in Initial, but their only target
            // is Initial itself.
            InitialState.AddTransitionFn(EventIds.PowerSuspend, Initial_OnPowerSuspend, InitialState);
            InitialState.AddTransitionFn(EventIds.PowerResume, Initial_OnPowerResume, InitialState);
            InitialState.AddTransitionFn(EventIds.Shutdown, Initial_OnShutdown, InitialState);
            InitialState.AddTransitionFn(EventIds.CtrlAltDel, Initial_OnCtrlAltDel, InitialState);
            // Every state except Final maps ServiceStop to Final, so a service stop ends the
            // machine from any live state.
            InitialState.AddTransitionFn(EventIds.ServiceStop, Initial_OnServiceStop, FinalState);

            //ConsoleLoggedOut
            ConsoleLoggedOutState.AddTransitionFn(EventIds.PreLogon, ConsoleLoggedOut_OnPreLogon, ConsoleLoggedOutState);
            // PreLogon keeps ConsoleLoggedOut unchanged; only Logon moves it to ConsoleLoggedOn.
            ConsoleLoggedOutState.AddTransitionFn(EventIds.Logon, ConsoleLoggedOut_OnLogon, ConsoleLoggedOnState);
            // While logged out, ConsoleDisconnect ends the machine in Final. Once logged on, the
            // same event instead leads to ConsoleDisconnected.
            ConsoleLoggedOutState.AddTransitionFn(EventIds.ConsoleDisconnect, ConsoleLoggedOut_OnConsoleDisconnect, FinalState);
            // Two different remote events lead to two different groups: RemoteConsoleConnect goes
            // to RemoteConsoleLoggedOut, and RemoteConnect goes to RemoteSessionLoggedOut.
            ConsoleLoggedOutState.AddTransitionFn(EventIds.RemoteConsoleConnect, ConsoleLoggedOut_OnRemoteConsoleConnect, RemoteConsoleLoggedOutState);
            ConsoleLoggedOutState.AddTransitionFn(EventIds.RemoteConnect, ConsoleLoggedOut_OnRemoteConnect, RemoteSessionLoggedOutState);
            // SwitchDisplayToLocal is registered for this state alone in the whole table.
            ConsoleLoggedOutState.AddTransitionFn(EventIds.SwitchDisplayToLocal, ConsoleLoggedOut_OnSwitchDisplayToLocal, ConsoleLoggedOutState);
            ConsoleLoggedOutState.AddTransitionFn(EventIds.PowerSuspend, ConsoleLoggedOut_OnPowerSuspend, ConsoleLoggedOutState);
            ConsoleLoggedOutState.AddTransitionFn(EventIds.PowerResume, ConsoleLoggedOut_OnPowerResume, ConsoleLoggedOutState);
            ConsoleLoggedOutState.AddTransitionFn(EventIds.Shutdown, ConsoleLoggedOut_OnShutdown, ConsoleLoggedOutState);
            ConsoleLoggedOutState.AddTransitionFn(EventIds.CtrlAltDel, ConsoleLoggedOut_OnCtrlAltDel, ConsoleLoggedOutState);
            ConsoleLoggedOutState.AddTransitionFn(EventIds.ServiceStop, ConsoleLoggedOut_OnServiceStop, FinalState);
           
            // ConsoleLoggedOn
            ConsoleLoggedOnState.AddTransitionFn( EventIds.PreLogoff, ConsoleLoggedOn_OnPreLogoff, ConsoleLoggedOnState );
            // When the setting is false, Logoff ends the machine in Final. When it is true, Logoff
            // moves to ConsoleLoggingOff, and only a later disconnect, suspend, shutdown or stop
            // reaches Final. Most logged-on, locked and pending states repeat this if/else.
            // ConsoleDisconnected and RemoteSessionDisconnected send Logoff to Final whatever the
            // setting.
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                ConsoleLoggedOnState.AddTransitionFn(EventIds.Logoff, ConsoleLoggedOn_OnLogoff, FinalState);
            }
            else
            {
                ConsoleLoggedOnState.AddTransitionFn(EventIds.Logoff, ConsoleLoggedOn_OnLogoff, ConsoleLoggingOffState);
            }
            // Lock moves to ConsoleLocked; the matching Unlock is registered there and returns
            // here.
            ConsoleLoggedOnState.AddTransitionFn( EventIds.Lock, ConsoleLoggedOn_OnLock, ConsoleLockedState );
            // A remote console connect while logged on goes to RemoteConsoleReconnectLocked rather
            // than RemoteConsoleLoggedOn. ConsoleLocked does the same.
            ConsoleLoggedOnState.AddTransitionFn(EventIds.RemoteConsoleConnect, ConsoleLoggedOn_OnRemoteConsoleConnect, RemoteConsoleReconnectLockedState);
            // Disconnecting the console keeps the logged-on session and moves to
            // ConsoleDisconnected rather than Final.
            ConsoleLoggedOnState.AddTransitionFn(EventIds.ConsoleDisconnect, ConsoleLoggedOn_OnConsoleDisconnect, ConsoleDisconnectedState);
            ConsoleLoggedOnState.AddTransitionFn(EventIds.PowerSuspend, ConsoleLoggedOn_OnPowerSuspend, ConsoleLoggedOnState);
            ConsoleLoggedOnState.AddTransitionFn(EventIds.PowerResume, ConsoleLoggedOn_OnPowerResume, ConsoleLoggedOnState);
            ConsoleLoggedOnState.AddTransitionFn(EventIds.Shutdown, ConsoleLoggedOn_OnShutdown, ConsoleLoggedOnState);
            ConsoleLoggedOnState.AddTransitionFn(EventIds.CtrlAltDel, ConsoleLoggedOn_OnCtrlAltDel, ConsoleLoggedOnState);
            ConsoleLoggedOnState.AddTransitionFn(EventIds.ServiceStop, ConsoleLoggedOn_OnServiceStop, FinalState);
            // LogoffUserCmd leaves the state unchanged. Only the Logoff event registered above
            // moves out of ConsoleLoggedOn toward Final or ConsoleLoggingOff.
            ConsoleLoggedOnState.AddTransitionFn(EventIds.LogoffUserCmd, ConsoleLoggedOn_OnLogoffUserCmd, ConsoleLoggedOnState);

            // These are the only entry and leave handlers in the table that depend on
            // RemotePc.IsEnabled. With the setting false, ConsoleLocked has no entry or leave
            // handler from this method.
            if (RemotePc.IsEnabled)
            {
                ConsoleLockedState.EntryHandler = consoleLocked_EntryHandler;
                ConsoleLockedState.LeaveHandler = consoleLocked_LeaveHandler;
            }
            
            // ConsoleLocked
            ConsoleLockedState.AddTransitionFn(EventIds.PreLogoff, ConsoleLocked_OnPreLogoff, ConsoleLockedState);
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                ConsoleLockedState.AddTransitionFn(EventIds.Logoff, ConsoleLocked_OnLogoff, FinalState);
            }
            else
            {
                ConsoleLockedState.AddTransitionFn(EventIds.Logoff, ConsoleLocked_OnLogoff, ConsoleLoggingOffState);
            }

            // Unlock is the only event that brings ConsoleLocked back to ConsoleLoggedOn.
            ConsoleLockedState.AddTransitionFn(EventIds.Unlock, ConsoleLocked_OnUnlock, ConsoleLoggedOnState);
            // A remote console connect from the locked console also lands in
            // RemoteConsoleReconnectLocked, the same target used from ConsoleLoggedOn.
            ConsoleLockedState.AddTransitionFn(EventIds.RemoteConsoleConnect, ConsoleLocked_OnRemoteConsoleConnect, RemoteConsoleReconnectLockedState);
            // Both ConsoleLoggedOn and ConsoleLocked lead to the single ConsoleDisconnected state.
            // That state therefore does not record whether the session was locked, and its
            // ConsoleConnect returns to ConsoleLoggedOn.
            ConsoleLockedState.AddTransitionFn(EventIds.ConsoleDisconnect, ConsoleLocked_OnConsoleDisconnect, ConsoleDisconnectedState);
            ConsoleLockedState.AddTransitionFn(EventIds.PowerSuspend, ConsoleLocked_OnPowerSuspend, ConsoleLockedState);
            ConsoleLockedState.AddTransitionFn(EventIds.PowerResume, ConsoleLocked_OnPowerResume, ConsoleLockedState);
            ConsoleLockedState.AddTransitionFn(EventIds.Shutdown, ConsoleLocked_OnShutdown, ConsoleLockedState);
            ConsoleLockedState.AddTransitionFn(EventIds.CtrlAltDel, ConsoleLocked_OnCtrlAltDel, ConsoleLockedState);
            ConsoleLockedState.AddTransitionFn(EventIds.ServiceStop, ConsoleLocked_OnServiceStop, FinalState);
            ConsoleLockedState.AddTransitionFn(EventIds.LogoffUserCmd, ConsoleLocked_OnLogoffUserCmd, ConsoleLockedState);

             // ConsoleLockPending
            ConsoleLockPendingState.AddTransitionFn(EventIds.PreLogoff, ConsoleLockPending_OnPreLogoff, ConsoleLockPendingState);
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                ConsoleLockPendingState.AddTransitionFn(EventIds.Logoff, ConsoleLockPending_OnLogoff, FinalState);
            }
            else
            {
                ConsoleLockPendingState.AddTransitionFn(EventIds.Logoff, ConsoleLockPending_OnLogoff, ConsoleLoggingOffState);
            }
            // ConsoleLockPending has no Unlock or RemoteConsoleConnect entry. Lock completes it
            // into ConsoleLocked.
            ConsoleLockPendingState.AddTransitionFn(EventIds.Lock, ConsoleLockPending_OnLock, ConsoleLockedState);
            ConsoleLockPendingState.AddTransitionFn(EventIds.ConsoleDisconnect, ConsoleLockPending_OnConsoleDisconnect, ConsoleDisconnectedState);
            // Here PowerSuspend and PowerResume both move to ConsoleLocked instead of keeping the
            // state, while Shutdown and CtrlAltDel keep the lock pending.
            ConsoleLockPendingState.AddTransitionFn(EventIds.PowerSuspend, ConsoleLockPending_OnPowerSuspend, ConsoleLockedState);
            ConsoleLockPendingState.AddTransitionFn(EventIds.PowerResume, ConsoleLockPending_OnPowerResume, ConsoleLockedState);
            ConsoleLockPendingState.AddTransitionFn(EventIds.Shutdown, ConsoleLockPending_OnShutdown, ConsoleLockPendingState);
            ConsoleLockPendingState.AddTransitionFn(EventIds.CtrlAltDel, ConsoleLockPending_OnCtrlAltDel, ConsoleLockPendingState);
            ConsoleLockPendingState.AddTransitionFn(EventIds.ServiceStop, ConsoleLockPending_OnServiceStop, FinalState);

            // ConsoleDisconnected
            ConsoleDisconnectedState.AddTransitionFn(EventIds.ConsoleConnect, ConsoleDisconnected_OnConsoleConnect, ConsoleLoggedOnState);
            // ConsoleDisconnected offers three reconnect paths: ConsoleConnect to ConsoleLoggedOn,
            // RemoteConnect to RemoteSessionLoggedOn, and SwitchToRemoteConsole to
            // RemoteConsoleLoggedOn.
            ConsoleDisconnectedState.AddTransitionFn(EventIds.RemoteConnect, ConsoleDisconnected_OnRemoteConnect, RemoteSessionLoggedOnState);
            ConsoleDisconnectedState.AddTransitionFn(EventIds.SwitchToRemoteConsole, ConsoleDisconnected_OnSwitchToRemoteConsole, RemoteConsoleLoggedOnState);
            // PowerSuspend ends the machine from ConsoleDisconnected. In the remote states the
            // same event falls back to a console state instead.
            ConsoleDisconnectedState.AddTransitionFn(EventIds.PowerSuspend, ConsoleDisconnected_OnPowerSuspend, FinalState);
            ConsoleDisconnectedState.AddTransitionFn(EventIds.PowerResume, ConsoleDisconnected_OnPowerResume, ConsoleDisconnectedState);
            ConsoleDisconnectedState.AddTransitionFn(EventIds.Shutdown, ConsoleDisconnected_OnShutdown, ConsoleDisconnectedState);
            ConsoleDisconnectedState.AddTransitionFn(EventIds.CtrlAltDel, ConsoleDisconnected_OnCtrlAltDel, ConsoleDisconnectedState);
            ConsoleDisconnectedState.AddTransitionFn(EventIds.ServiceStop, ConsoleDisconnected_OnServiceStop, FinalState);
            // Logoff from ConsoleDisconnected goes straight to Final with no LoggingOff step, even
            // when delayed logoff notification is enabled.
            ConsoleDisconnectedState.AddTransitionFn(EventIds.Logoff, ConsoleDisconnected_OnLogoff, FinalState);
            ConsoleDisconnectedState.AddTransitionFn(EventIds.PreLogoff, ConsoleDisconnected_OnPreLogoff, ConsoleDisconnectedState);
            // PreLogoff and LogoffUserCmd keep ConsoleDisconnected, so only Logoff itself ends it.
            ConsoleDisconnectedState.AddTransitionFn(EventIds.LogoffUserCmd, ConsoleDisconnected_OnLogoffUserCmd, ConsoleDisconnectedState);

            // ConsoleLoggingOff
            ConsoleLoggingOffState.AddTransitionFn( EventIds.ConsoleDisconnect, ConsoleLoggingOff_OnConsoleDisconnect, FinalState );
            // ConsoleLoggingOff accepts only these four events, together with ConsoleDisconnect
            // above, and each of them leads to Final. It has no entry for Logon, Lock or a second
            // Logoff.
            ConsoleLoggingOffState.AddTransitionFn( EventIds.PowerSuspend, ConsoleLoggingOff_OnPowerSuspend, FinalState );
            ConsoleLoggingOffState.AddTransitionFn( EventIds.Shutdown, ConsoleLoggingOff_OnShutdown, FinalState );
            ConsoleLoggingOffState.AddTransitionFn( EventIds.ServiceStop, ConsoleLoggingOff_OnServiceStop, FinalState );

            //RemoteConsoleLoggedOut
            RemoteConsoleLoggedOutState.EntryHandler = RemoteConsoleLoggedOut_EntryHandler;
            // Entry and leave handlers are attached to RemoteConsoleLoggedOut whatever the
            // settings, unlike ConsoleLocked, which gets them only when RemotePc is enabled.
            RemoteConsoleLoggedOutState.LeaveHandler = RemoteConsoleLoggedOut_LeaveHandler;
            // PreLogon keeps the state; Logon moves to RemoteConsoleLoggedOn.
            RemoteConsoleLoggedOutState.AddTransitionFn(EventIds.PreLogon, RemoteConsoleLoggedOut_OnPreLogon, RemoteConsoleLoggedOutState);
            RemoteConsoleLoggedOutState.AddTransitionFn(EventIds.Logon, RemoteConsoleLoggedOut_OnLogon, RemoteConsoleLoggedOnState);
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                // A Logoff in this logged-out state is still handled, leading to Final or to
                // RemoteConsoleLoggingOff depending on the same setting as the logged-on states.
                RemoteConsoleLoggedOutState.AddTransitionFn(EventIds.Logoff, RemoteConsoleLoggedOut_OnLogoff, FinalState);
            }
            else
            {
                RemoteConsoleLoggedOutState.AddTransitionFn(EventIds.Logoff, RemoteConsoleLoggedOut_OnLogoff, RemoteConsoleLoggingOffState);
            }
            // Losing the remote console connection moves to RemoteConsoleDisconnectedLoggedOut.
            // Losing the console itself moves to ConsoleDisconnected.
            RemoteConsoleLoggedOutState.AddTransitionFn(EventIds.RemoteConsoleDisconnect, RemoteConsoleLoggedOut_OnRemoteConsoleDisconnect, RemoteConsoleDisconnectedLoggedOutState);
            RemoteConsoleLoggedOutState.AddTransitionFn(EventIds.ConsoleDisconnect, RemoteConsoleLoggedOut_OnConsoleDisconnect, ConsoleDisconnectedState);
            // The three authenticator registrations and the keyboard layout registration are
            // handled without leaving RemoteConsoleLoggedOut.
            RemoteConsoleLoggedOutState.AddTransitionFn(EventIds.AuthenticatorRegistered, RemoteConsoleLoggedOut_OnAuthenticatorRegistered, RemoteConsoleLoggedOutState);
            RemoteConsoleLoggedOutState.AddTransitionFn(EventIds.SCardAuthenticatorRegistered, RemoteConsoleLoggedOut_OnSCardAuthenticatorRegistered, RemoteConsoleLoggedOutState);
            RemoteConsoleLoggedOutState.AddTransitionFn(EventIds.AADAuthenticatorRegistered, RemoteConsoleLoggedOut_OnAADAuthenticatorRegistered, RemoteConsoleLoggedOutState);
            RemoteConsoleLoggedOutState.AddTransitionFn(EventIds.LogonUIKbLayoutRegistered, RemoteConsoleLoggedOut_OnLogonUIKbLayoutRegistered, RemoteConsoleLoggedOutState);
            // SwitchToRemoteSession and its FusAccept variant move to ConsoleDisconnected, while
            // the FusNotice variant keeps the state. Both SwitchToRemoteConsole variants keep the
            // state.
            RemoteConsoleLoggedOutState.AddTransitionFn(EventIds.SwitchToRemoteSession, RemoteConsoleLoggedOut_OnSwitchToRemoteSession, ConsoleDisconnectedState);
            RemoteConsoleLoggedOutState.AddTransitionFn(EventIds.SwitchToRemoteSessionFusNotice, RemoteConsoleLoggedOut_OnSwitchToRemoteSessionFusNotice, RemoteConsoleLoggedOutState);
            RemoteConsoleLoggedOutState.AddTransitionFn(EventIds.SwitchToRemoteSessionFusAccept, RemoteConsoleLoggedOut_OnSwitchToRemoteSessionFusAccept, ConsoleDisconnectedState);
            RemoteConsoleLoggedOutState.AddTransitionFn(EventIds.SwitchToRemoteConsoleFusNotice, RemoteConsoleLoggedOut_OnSwitchToRemoteConsoleFusNotice, RemoteConsoleLoggedOutState);
            RemoteConsoleLoggedOutState.AddTransitionFn(EventIds.SwitchToRemoteConsoleFusAccept, RemoteConsoleLoggedOut_OnSwitchToRemoteConsoleFusAccept, RemoteConsoleLoggedOutState);
            RemoteConsoleLoggedOutState.AddTransitionFn(EventIds.UserAgentRegistered, RemoteConsoleLoggedOut_OnUserAgentRegistered, RemoteConsoleLoggedOutState);
            // Suspend, shutdown and CtrlAltDel from this remote state all fall back to the plain
            // console state ConsoleLoggedOut.
            RemoteConsoleLoggedOutState.AddTransitionFn(EventIds.PowerSuspend, RemoteConsoleLoggedOut_OnPowerSuspend, ConsoleLoggedOutState);
            RemoteConsoleLoggedOutState.AddTransitionFn(EventIds.Shutdown, RemoteConsoleLoggedOut_OnShutdown, ConsoleLoggedOutState);
            RemoteConsoleLoggedOutState.AddTransitionFn(EventIds.CtrlAltDel, RemoteConsoleLoggedOut_OnCtrlAltDel, ConsoleLoggedOutState);
            RemoteConsoleLoggedOutState.AddTransitionFn(EventIds.ServiceStop, RemoteConsoleLoggedOut_OnServiceStop, FinalState);
            // AutoLogonTimeoutCmd lists two targets, RemoteConsoleDisconnectedLoggedOut and
            // RemoteConsoleLoggedOn, so the same command can lead to a disconnected or a logged-on
            // state.
            RemoteConsoleLoggedOutState.AddTransitionFn(EventIds.AutoLogonTimeoutCmd, RemoteConsoleLoggedOut_OnAutoLogonTimeoutCmd, RemoteConsoleDisconnectedLoggedOutState, RemoteConsoleLoggedOnState);
            RemoteConsoleLoggedOutState.AddTransitionFn(EventIds.RcgAuthentication, RemoteConsoleLoggedOut_OnRcgAuthentication, RemoteConsoleLoggedOutState);

            // RemotePCTakeoverControl is registered only when SAS notification is enabled. Each
            // registration lists the console counterpart and the current state as targets: here
            // ConsoleLoggedOut or RemoteConsoleLoggedOut.
            if (RemotePc.IsEnabled_SasNotification)
            {
                RemoteConsoleLoggedOutState.AddTransitionFn(EventIds.RemotePCTakeoverControl, RemoteConsoleLoggedOut_OnRemotePCTakeoverControl, ConsoleLoggedOutState, RemoteConsoleLoggedOutState);
            }

            //RemoteConsoleLoggedOn
            RemoteConsoleLoggedOnState.AddTransitionFn(EventIds.PreLogoff, RemoteConsoleLoggedOn_OnPreLogoff, RemoteConsoleLoggedOnState);
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                RemoteConsoleLoggedOnState.AddTransitionFn(EventIds.Logoff, RemoteConsoleLoggedOn_OnLogoff, FinalState);
            }
            else
            {
                RemoteConsoleLoggedOnState.AddTransitionFn(EventIds.Logoff, RemoteConsoleLoggedOn_OnLogoff, RemoteConsoleLoggingOffState);
            }
            // Lock moves to RemoteConsoleLocked; Unlock there returns here.
            RemoteConsoleLoggedOnState.AddTransitionFn(EventIds.Lock, RemoteConsoleLoggedOn_OnLock, RemoteConsoleLockedState);
            
            // With RemotePc enabled, a remote console disconnect from the logged-on state falls to
            // the console's ConsoleLockPending. Otherwise it stays in the remote group as
            // RemoteConsoleDisconnectedLockPending.
            if(RemotePc.IsEnabled)
            {
                RemoteConsoleLoggedOnState.AddTransitionFn(EventIds.RemoteConsoleDisconnect, RemoteConsoleLoggedOn_OnRemoteConsoleDisconnect, ConsoleLockPendingState);
            }
            else
            {
                RemoteConsoleLoggedOnState.AddTransitionFn(EventIds.RemoteConsoleDisconnect, RemoteConsoleLoggedOn_OnRemoteConsoleDisconnect, RemoteConsoleDisconnectedLockPendingState);
            }
            // Switching to a remote session, directly or through FusAccept, moves to
            // ConsoleDisconnected; the FusNotice only keeps the state.
            RemoteConsoleLoggedOnState.AddTransitionFn(EventIds.SwitchToRemoteSession, RemoteConsoleLoggedOn_OnSwitchToRemoteSession, ConsoleDisconnectedState);
            RemoteConsoleLoggedOnState.AddTransitionFn(EventIds.SwitchToRemoteSessionFusNotice, RemoteConsoleLoggedOn_OnSwitchToRemoteSessionFusNotice, RemoteConsoleLoggedOnState);
            RemoteConsoleLoggedOnState.AddTransitionFn(EventIds.SwitchToRemoteSessionFusAccept, RemoteConsoleLoggedOn_OnSwitchToRemoteSessionFusAccept, ConsoleDisconnectedState);
            // RemoteDisconnect and ConsoleConnect keep RemoteConsoleLoggedOn unchanged. Its
            // ConsoleDisconnect entry is registered further down, after the RemoteSessionLoggedOn
            // block.
            RemoteConsoleLoggedOnState.AddTransitionFn(EventIds.RemoteDisconnect, RemoteConsoleLoggedOn_OnRemoteDisconnect, RemoteConsoleLoggedOnState);
            RemoteConsoleLoggedOnState.AddTransitionFn(EventIds.ConsoleConnect, RemoteConsoleLoggedOn_OnConsoleConnect, RemoteConsoleLoggedOnState);
            RemoteConsoleLoggedOnState.AddTransitionFn(EventIds.UserAgentRegistered, RemoteConsoleLoggedOn_OnUserAgentRegistered, RemoteConsoleLoggedOnState);
            // PowerSuspend lands in ConsoleLocked, while CtrlAltDel lands in ConsoleLockPending.
            // Shutdown keeps the state.
            RemoteConsoleLoggedOnState.AddTransitionFn(EventIds.PowerSuspend, RemoteConsoleLoggedOn_OnPowerSuspend, ConsoleLockedState);
            RemoteConsoleLoggedOnState.AddTransitionFn(EventIds.Shutdown, RemoteConsoleLoggedOn_OnShutdown, RemoteConsoleLoggedOnState);
            RemoteConsoleLoggedOnState.AddTransitionFn(EventIds.CtrlAltDel, RemoteConsoleLoggedOn_OnCtrlAltDel, ConsoleLockPendingState);
            RemoteConsoleLoggedOnState.AddTransitionFn(EventIds.ServiceStop, RemoteConsoleLoggedOn_OnServiceStop, FinalState);
            RemoteConsoleLoggedOnState.AddTransitionFn(EventIds.LogoffUserCmd, RemoteConsoleLoggedOn_OnLogoffUserCmd, RemoteConsoleLoggedOnState);
            // Both user commands, logoff and disconnect, keep the state; the later Logoff or
            // disconnect events move it.
            RemoteConsoleLoggedOnState.AddTransitionFn(EventIds.DisconnectUserCmd, RemoteConsoleLoggedOn_OnDisconnectUserCmd, RemoteConsoleLoggedOnState);

            if (RemotePc.IsEnabled_SasNotification)
            {
                // When SAS notification is on, takeover control lists ConsoleLockPending and
                // RemoteConsoleLoggedOn as targets.
                RemoteConsoleLoggedOnState.AddTransitionFn(EventIds.RemotePCTakeoverControl, RemoteConsoleLoggedOn_OnRemotePCTakeoverControl, ConsoleLockPendingState, RemoteConsoleLoggedOnState);
            }

            //RemoteConsoleLocked
            RemoteConsoleLockedState.AddTransitionFn(EventIds.PreLogoff, RemoteConsoleLocked_OnPreLogoff, RemoteConsoleLockedState);
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                RemoteConsoleLockedState.AddTransitionFn(EventIds.Logoff, RemoteConsoleLocked_OnLogoff, FinalState);
            }
            else
            {
                RemoteConsoleLockedState.AddTransitionFn(EventIds.Logoff, RemoteConsoleLocked_OnLogoff, RemoteConsoleLoggingOffState);
            }
            // Unlock returns to RemoteConsoleLoggedOn.
            RemoteConsoleLockedState.AddTransitionFn(EventIds.Unlock, RemoteConsoleLocked_OnUnlock, RemoteConsoleLoggedOnState);
            
            // The same RemotePc switch as for the logged-on state: enabled maps the remote console
            // disconnect to ConsoleLocked, disabled maps it to RemoteConsoleDisconnectedLocked.
            if(RemotePc.IsEnabled)
            {
                RemoteConsoleLockedState.AddTransitionFn(EventIds.RemoteConsoleDisconnect, RemoteConsoleLocked_OnRemoteConsoleDisconnect, ConsoleLockedState);
            }
            else
            {
                RemoteConsoleLockedState.AddTransitionFn(EventIds.RemoteConsoleDisconnect, RemoteConsoleLocked_OnRemoteConsoleDisconnect, RemoteConsoleDisconnectedLockedState);
            }
            RemoteConsoleLockedState.AddTransitionFn(EventIds.SwitchToRemoteSession, RemoteConsoleLocked_OnSwitchToRemoteSession, ConsoleDisconnectedState);
            // In this state SwitchToRemoteSessionFusNotice moves to
            // RemoteConsoleDisconnectedLocked. In every other remote console state that registers
            // the notice, it keeps the current state.
            RemoteConsoleLockedState.AddTransitionFn(EventIds.SwitchToRemoteSessionFusNotice, RemoteConsoleLocked_OnSwitchToRemoteSessionFusNotice, RemoteConsoleDisconnectedLockedState);
            RemoteConsoleLockedState.AddTransitionFn(EventIds.SwitchToRemoteSessionFusAccept, RemoteConsoleLocked_OnSwitchToRemoteSessionFusAccept, ConsoleDisconnectedState);
            // ConsoleConnect keeps RemoteConsoleLocked, while ConsoleDisconnect leaves for
            // ConsoleDisconnected.
            RemoteConsoleLockedState.AddTransitionFn(EventIds.ConsoleConnect, RemoteConsoleLocked_OnConsoleConnect, RemoteConsoleLockedState);
            RemoteConsoleLockedState.AddTransitionFn(EventIds.ConsoleDisconnect, RemoteConsoleLocked_OnConsoleDisconnect, ConsoleDisconnectedState);
            // PowerSuspend and CtrlAltDel both fall back to ConsoleLocked; Shutdown keeps the
            // state.
            RemoteConsoleLockedState.AddTransitionFn(EventIds.PowerSuspend, RemoteConsoleLocked_OnPowerSuspend, ConsoleLockedState);
            RemoteConsoleLockedState.AddTransitionFn(EventIds.Shutdown, RemoteConsoleLocked_OnShutdown, RemoteConsoleLockedState);
            RemoteConsoleLockedState.AddTransitionFn(EventIds.CtrlAltDel, RemoteConsoleLocked_OnCtrlAltDel, ConsoleLockedState);
            RemoteConsoleLockedState.AddTransitionFn(EventIds.ServiceStop, RemoteConsoleLocked_OnServiceStop, FinalState);
            RemoteConsoleLockedState.AddTransitionFn(EventIds.LogoffUserCmd, RemoteConsoleLocked_OnLogoffUserCmd, RemoteConsoleLockedState);
            RemoteConsoleLockedState.AddTransitionFn(EventIds.DisconnectUserCmd, RemoteConsoleLocked_OnDisconnectUserCmd, RemoteConsoleLockedState);
            RemoteConsoleLockedState.AddTransitionFn(EventIds.UserAgentRegistered, RemoteConsoleLocked_OnUserAgentRegistered, RemoteConsoleLockedState);
            RemoteConsoleLockedState.AddTransitionFn(EventIds.RcgAuthentication, RemoteConsoleLocked_OnRcgAuthentication, RemoteConsoleLockedState);

            if (RemotePc.IsEnabled_SasNotification)
            {
                // With SAS notification on, takeover control lists ConsoleLockedState and
                // RemoteConsoleLockedState as targets.
                RemoteConsoleLockedState.AddTransitionFn(EventIds.RemotePCTakeoverControl, RemoteConsoleLocked_OnRemotePCTakeoverControl, ConsoleLockedState, RemoteConsoleLockedState);
            }

            //RemoteConsoleReconnectLocked
            RemoteConsoleReconnectLockedState.AddTransitionFn(EventIds.PreLogoff, RemoteConsoleReconnectLocked_OnPreLogoff, RemoteConsoleReconnectLockedState);
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                RemoteConsoleReconnectLockedState.AddTransitionFn(EventIds.Logoff, RemoteConsoleReconnectLocked_OnLogoff, FinalState);
            }
            else
            {
                RemoteConsoleReconnectLockedState.AddTransitionFn(EventIds.Logoff, RemoteConsoleReconnectLocked_OnLogoff, RemoteConsoleLoggingOffState);
            }
            // ReconnectLocked accepts the three authenticator registrations and the keyboard
            // layout registration, as RemoteConsoleLoggedOut does. RemoteConsoleLocked registers
            // none of them.
            RemoteConsoleReconnectLockedState.AddTransitionFn(EventIds.AuthenticatorRegistered, RemoteConsoleReconnectLocked_OnAuthenticatorRegistered, RemoteConsoleReconnectLockedState);
            RemoteConsoleReconnectLockedState.AddTransitionFn(EventIds.SCardAuthenticatorRegistered, RemoteConsoleReconnectLocked_OnSCardAuthenticatorRegistered, RemoteConsoleReconnectLockedState);
            RemoteConsoleReconnectLockedState.AddTransitionFn(EventIds.AADAuthenticatorRegistered, RemoteConsoleReconnectLocked_OnAADAuthenticatorRegistered, RemoteConsoleReconnectLockedState);
            RemoteConsoleReconnectLockedState.AddTransitionFn(EventIds.LogonUIKbLayoutRegistered, RemoteConsoleReconnectLocked_OnLogonUIKbLayoutRegistered, RemoteConsoleReconnectLockedState);
            // A Lock here keeps ReconnectLocked, while Unlock moves on to RemoteConsoleLoggedOn.
            RemoteConsoleReconnectLockedState.AddTransitionFn(EventIds.Lock, RemoteConsoleReconnectLocked_OnLock, RemoteConsoleReconnectLockedState);
            RemoteConsoleReconnectLockedState.AddTransitionFn(EventIds.Unlock, RemoteConsoleReconnectLocked_OnUnlock, RemoteConsoleLoggedOnState);
            // RemotePc enabled sends a remote console disconnect to ConsoleLocked, and disabled
            // sends it to RemoteConsoleDisconnectedLocked, matching RemoteConsoleLocked.
            if(RemotePc.IsEnabled)
            {
                RemoteConsoleReconnectLockedState.AddTransitionFn(EventIds.RemoteConsoleDisconnect, RemoteConsoleReconnectLocked_OnRemoteConsoleDisconnect, ConsoleLockedState);
            }
            else
            {
                RemoteConsoleReconnectLockedState.AddTransitionFn(EventIds.RemoteConsoleDisconnect, RemoteConsoleReconnectLocked_OnRemoteConsoleDisconnect, RemoteConsoleDisconnectedLockedState);
            }
            // Switching to a remote session, directly or through FusAccept, leads to
            // ConsoleDisconnected, and the FusNotice keeps the state.
            RemoteConsoleReconnectLockedState.AddTransitionFn(EventIds.SwitchToRemoteSession, RemoteConsoleReconnectLocked_OnSwitchToRemoteSession, ConsoleDisconnectedState);
            RemoteConsoleReconnectLockedState.AddTransitionFn(EventIds.SwitchToRemoteSessionFusNotice, RemoteConsoleReconnectLocked_OnSwitchToRemoteSessionFusNotice, RemoteConsoleReconnectLockedState);
            RemoteConsoleReconnectLockedState.AddTransitionFn(EventIds.SwitchToRemoteSessionFusAccept, RemoteConsoleReconnectLocked_OnSwitchToRemoteSessionFusAccept, ConsoleDisconnectedState);
            // PowerSuspend and CtrlAltDel fall back to ConsoleLocked; Shutdown keeps
            // ReconnectLocked.
            RemoteConsoleReconnectLockedState.AddTransitionFn(EventIds.PowerSuspend, RemoteConsoleReconnectLocked_OnPowerSuspend, ConsoleLockedState);
            RemoteConsoleReconnectLockedState.AddTransitionFn(EventIds.Shutdown, RemoteConsoleReconnectLocked_OnShutdown, RemoteConsoleReconnectLockedState);
            RemoteConsoleReconnectLockedState.AddTransitionFn(EventIds.CtrlAltDel, RemoteConsoleReconnectLocked_OnCtrlAltDel, ConsoleLockedState);
            RemoteConsoleReconnectLockedState.AddTransitionFn(EventIds.ServiceStop, RemoteConsoleReconnectLocked_OnServiceStop, FinalState);
            RemoteConsoleReconnectLockedState.AddTransitionFn(EventIds.LogoffUserCmd, RemoteConsoleReconnectLocked_OnLogoffUserCmd, RemoteConsoleReconnectLockedState);
            RemoteConsoleReconnectLockedState.AddTransitionFn(EventIds.DisconnectUserCmd, RemoteConsoleReconnectLocked_OnDisconnectUserCmd, RemoteConsoleReconnectLockedState);
            RemoteConsoleReconnectLockedState.AddTransitionFn(EventIds.UserAgentRegistered, RemoteConsoleReconnectLocked_OnUserAgentRegistered, RemoteConsoleReconnectLockedState);
            RemoteConsoleReconnectLockedState.AddTransitionFn(EventIds.RcgAuthentication, RemoteConsoleReconnectLocked_OnRcgAuthentication, RemoteConsoleReconnectLockedState);

            if (RemotePc.IsEnabled_SasNotification)
            {
                // With SAS notification on, takeover control lists ConsoleLocked and
                // ReconnectLocked as targets.
                RemoteConsoleReconnectLockedState.AddTransitionFn(EventIds.RemotePCTakeoverControl, RemoteConsoleReconnectedLocked_OnRemotePCTakeoverControl, ConsoleLockedState, RemoteConsoleReconnectLockedState);
            }

            //RemoteConsoleDisconnectedLoggedOut
            RemoteConsoleDisconnectedLoggedOutState.EntryHandler = RemoteConsoleDisconnectedLoggedOut_EntryHandler;
            // RemoteConsoleDisconnectedLoggedOut always gets its own entry and leave handlers.
            RemoteConsoleDisconnectedLoggedOutState.LeaveHandler = RemoteConsoleDisconnectedLoggedOut_LeaveHandler;
            // PreLogon, Logon, PreLogoff and Logoff all keep this state. It is the only state in
            // the table where Logon and Logoff both loop back to the same state.
            RemoteConsoleDisconnectedLoggedOutState.AddTransitionFn( EventIds.PreLogon, RemoteConsoleDisconnectedLoggedOut_OnPreLogon, RemoteConsoleDisconnectedLoggedOutState );
            RemoteConsoleDisconnectedLoggedOutState.AddTransitionFn(EventIds.Logon, RemoteConsoleDisconnectedLoggedOut_OnLogon, RemoteConsoleDisconnectedLoggedOutState);
            RemoteConsoleDisconnectedLoggedOutState.AddTransitionFn(EventIds.PreLogoff, RemoteConsoleDisconnectedLoggedOut_OnPreLogoff, RemoteConsoleDisconnectedLoggedOutState);
            RemoteConsoleDisconnectedLoggedOutState.AddTransitionFn(EventIds.Logoff, RemoteConsoleDisconnectedLoggedOut_OnLogoff, RemoteConsoleDisconnectedLoggedOutState);
            // SwitchToRemoteSession and its FusAccept move to ConsoleDisconnected; the FusNotice
            // keeps the state.
            RemoteConsoleDisconnectedLoggedOutState.AddTransitionFn(EventIds.SwitchToRemoteSession, RemoteConsoleDisconnectedLoggedOut_OnSwitchToRemoteSession, ConsoleDisconnectedState);
            RemoteConsoleDisconnectedLoggedOutState.AddTransitionFn( EventIds.SwitchToRemoteSessionFusNotice, RemoteConsoleDisconnectedLoggedOut_OnSwitchToRemoteSessionFusNotice, RemoteConsoleDisconnectedLoggedOutState );
            RemoteConsoleDisconnectedLoggedOutState.AddTransitionFn(EventIds.SwitchToRemoteSessionFusAccept, RemoteConsoleDisconnectedLoggedOut_OnSwitchToRemoteSessionFusAccept, ConsoleDisconnectedState);
            // Suspend, shutdown and CtrlAltDel fall back to ConsoleLoggedOut, as from
            // RemoteConsoleLoggedOut.
            RemoteConsoleDisconnectedLoggedOutState.AddTransitionFn( EventIds.PowerSuspend, RemoteConsoleDisconnectedLoggedOut_OnPowerSuspend, ConsoleLoggedOutState );
            RemoteConsoleDisconnectedLoggedOutState.AddTransitionFn( EventIds.Shutdown, RemoteConsoleDisconnectedLoggedOut_OnShutdown, ConsoleLoggedOutState );
            RemoteConsoleDisconnectedLoggedOutState.AddTransitionFn(EventIds.CtrlAltDel, RemoteConsoleDisconnectedLoggedOut_OnCtrlAltDel, ConsoleLoggedOutState);
            RemoteConsoleDisconnectedLoggedOutState.AddTransitionFn(EventIds.ServiceStop, RemoteConsoleDisconnectedLoggedOut_OnServiceStop, FinalState);
            // ConsoleDisconnect here ends the machine in Final, whereas from
            // RemoteConsoleLoggedOut the same event leads to ConsoleDisconnected.
            RemoteConsoleDisconnectedLoggedOutState.AddTransitionFn(EventIds.ConsoleDisconnect, RemoteConsoleDisconnectedLoggedOut_OnConsoleDisconnect, FinalState);


            //RemoteConsoleDisconnectedLockPending
            RemoteConsoleDisconnectedLockPendingState.AddTransitionFn(EventIds.PreLogoff, RemoteConsoleDisconnectedLockPending_OnPreLogoff, RemoteConsoleDisconnectedLockPendingState);
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                RemoteConsoleDisconnectedLockPendingState.AddTransitionFn(EventIds.Logoff, RemoteConsoleDisconnectedLockPending_OnLogoff, FinalState);
            }
            else
            {
                RemoteConsoleDisconnectedLockPendingState.AddTransitionFn(EventIds.Logoff, RemoteConsoleDisconnectedLockPending_OnLogoff, RemoteConsoleLoggingOffState);
            }
            // Lock completes the pending lock into RemoteConsoleDisconnectedLocked. An Unlock
            // there comes back here, so these two states can alternate.
            RemoteConsoleDisconnectedLockPendingState.AddTransitionFn(EventIds.Lock, RemoteConsoleDisconnectedLockPending_OnLock, RemoteConsoleDisconnectedLockedState);
            RemoteConsoleDisconnectedLockPendingState.AddTransitionFn(EventIds.ConsoleDisconnect, RemoteConsoleDisconnectedLockPending_OnConsoleDisconnect, ConsoleDisconnectedState);
            // A remote session switch, directly or through FusAccept, leads to
            // ConsoleDisconnected, as does ConsoleDisconnect above.
            RemoteConsoleDisconnectedLockPendingState.AddTransitionFn(EventIds.SwitchToRemoteSession, RemoteConsoleDisconnectedLockPending_OnSwitchToRemoteSession, ConsoleDisconnectedState);
            RemoteConsoleDisconnectedLockPendingState.AddTransitionFn(EventIds.SwitchToRemoteSessionFusNotice, RemoteConsoleDisconnectedLockPending_OnSwitchToRemoteSessionFusNotice, RemoteConsoleDisconnectedLockPendingState);
            RemoteConsoleDisconnectedLockPendingState.AddTransitionFn(EventIds.SwitchToRemoteSessionFusAccept, RemoteConsoleDisconnectedLockPending_OnSwitchToRemoteSessionFusAccept, ConsoleDisconnectedState);
            // PowerSuspend moves to ConsoleLocked and CtrlAltDel to ConsoleLockPending, while
            // Shutdown keeps the state.
            RemoteConsoleDisconnectedLockPendingState.AddTransitionFn(EventIds.PowerSuspend, RemoteConsoleDisconnectedLockPending_OnPowerSuspend, ConsoleLockedState);
            RemoteConsoleDisconnectedLockPendingState.AddTransitionFn(EventIds.Shutdown, RemoteConsoleDisconnectedLockPending_OnShutdown, RemoteConsoleDisconnectedLockPendingState);
            RemoteConsoleDisconnectedLockPendingState.AddTransitionFn(EventIds.CtrlAltDel, RemoteConsoleDisconnectedLockPending_OnCtrlAltDel, ConsoleLockPendingState);
            RemoteConsoleDisconnectedLockPendingState.AddTransitionFn(EventIds.ServiceStop, RemoteConsoleDisconnectedLockPending_OnServiceStop, FinalState);

            //RemoteConsoleDisconnectedLocked
            RemoteConsoleDisconnectedLockedState.EntryHandler = RemoteConsoleDisconnectedLocked_EntryHandler;
            // RemoteConsoleDisconnectedLocked always gets entry and leave handlers. It is one of
            // three states, with RemoteConsoleLoggedOut and RemoteConsoleDisconnectedLoggedOut,
            // whose handlers do not depend on any setting.
            RemoteConsoleDisconnectedLockedState.LeaveHandler = RemoteConsoleDisconnectedLocked_LeaveHandler;
            RemoteConsoleDisconnectedLockedState.AddTransitionFn(EventIds.PreLogoff, RemoteConsoleDisconnectedLocked_OnPreLogoff, RemoteConsoleDisconnectedLockedState);
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                RemoteConsoleDisconnectedLockedState.AddTransitionFn(EventIds.Logoff, RemoteConsoleDisconnectedLocked_OnLogoff, FinalState);
            }
            else
            {
                RemoteConsoleDisconnectedLockedState.AddTransitionFn(EventIds.Logoff, RemoteConsoleDisconnectedLocked_OnLogoff, RemoteConsoleLoggingOffState);
            }
            // A remote console reconnect moves to RemoteConsoleReconnectLocked, the same target
            // used from ConsoleLoggedOn and ConsoleLocked.
            RemoteConsoleDisconnectedLockedState.AddTransitionFn(EventIds.RemoteConsoleConnect, RemoteConsoleDisconnectedLocked_OnRemoteConsoleConnect, RemoteConsoleReconnectLockedState);
            // Unlock here does not reach a logged-on state. It moves to
            // RemoteConsoleDisconnectedLockPending.
            RemoteConsoleDisconnectedLockedState.AddTransitionFn(EventIds.Unlock, RemoteConsoleDisconnectedLocked_OnUnlock, RemoteConsoleDisconnectedLockPendingState);
            RemoteConsoleDisconnectedLockedState.AddTransitionFn(EventIds.ConsoleDisconnect, RemoteConsoleDisconnectedLocked_OnConsoleDisconnect, ConsoleDisconnectedState);
            RemoteConsoleDisconnectedLockedState.AddTransitionFn(EventIds.SwitchToRemoteSession, RemoteConsoleDisconnectedLocked_OnSwitchToRemoteSession, ConsoleDisconnectedState);
            RemoteConsoleDisconnectedLockedState.AddTransitionFn(EventIds.SwitchToRemoteSessionFusNotice, RemoteConsoleDisconnectedLocked_OnSwitchToRemoteSessionFusNotice, RemoteConsoleDisconnectedLockedState);
            RemoteConsoleDisconnectedLockedState.AddTransitionFn(EventIds.SwitchToRemoteSessionFusAccept, RemoteConsoleDisconnectedLocked_OnSwitchToRemoteSessionFusAccept, ConsoleDisconnectedState);
            // PowerSuspend and CtrlAltDel fall back to ConsoleLocked, while Shutdown keeps the
            // state.
            RemoteConsoleDisconnectedLockedState.AddTransitionFn(EventIds.PowerSuspend, RemoteConsoleDisconnectedLocked_OnPowerSuspend, ConsoleLockedState);
            RemoteConsoleDisconnectedLockedState.AddTransitionFn(EventIds.Shutdown, RemoteConsoleDisconnectedLocked_OnShutdown, RemoteConsoleDisconnectedLockedState);
            RemoteConsoleDisconnectedLockedState.AddTransitionFn(EventIds.CtrlAltDel, RemoteConsoleDisconnectedLocked_OnCtrlAltDel, ConsoleLockedState);
            RemoteConsoleDisconnectedLockedState.AddTransitionFn(EventIds.ServiceStop, RemoteConsoleDisconnectedLocked_OnServiceStop, FinalState);
            // LogoffUserCmd keeps the state; the Logoff event above is what leaves it.
            RemoteConsoleDisconnectedLockedState.AddTransitionFn(EventIds.LogoffUserCmd, RemoteConsoleDisconnectedLocked_OnLogoffUserCmd, RemoteConsoleDisconnectedLockedState);

            //RemoteConsoleLoggingOff
            RemoteConsoleLoggingOffState.AddTransitionFn( EventIds.ConsoleDisconnect, RemoteConsoleLoggingOff_OnConsoleDisconnect, FinalState );
            // RemoteConsoleLoggingOff accepts only ConsoleDisconnect, PowerSuspend, Shutdown and
            // ServiceStop, and each of them ends in Final. It is reached only through a Logoff
            // while delayed logoff notification is enabled.
            RemoteConsoleLoggingOffState.AddTransitionFn( EventIds.PowerSuspend, RemoteConsoleLoggingOff_OnPowerSuspend, FinalState );
            RemoteConsoleLoggingOffState.AddTransitionFn( EventIds.Shutdown, RemoteConsoleLoggingOff_OnShutdown, FinalState );
            RemoteConsoleLoggingOffState.AddTransitionFn( EventIds.ServiceStop, RemoteConsoleLoggingOff_OnServiceStop, FinalState );

            //RemoteSessionLoggedOut
            RemoteSessionLoggedOutState.AddTransitionFn( EventIds.BrokeredRemoteSessionTicket, RemoteSessionLoggedOut_OnBrokeredRemoteSessionTicket, RemoteSessionLoggedOutState );
            // Only the plain AuthenticatorRegistered event is registered here; the SCard and AAD
            // variants have no entry in RemoteSessionLoggedOut.
            RemoteSessionLoggedOutState.AddTransitionFn( EventIds.AuthenticatorRegistered, RemoteSessionLoggedOut_OnAuthenticatorRegistered, RemoteSessionLoggedOutState );
            RemoteSessionLoggedOutState.AddTransitionFn(EventIds.RcgAuthentication, RemoteSessionLoggedOut_OnRcgAuthentication, RemoteSessionLoggedOutState);
            RemoteSessionLoggedOutState.AddTransitionFn(EventIds.PreLogon, RemoteSessionLoggedOut_OnPreLogon, RemoteSessionLoggedOutState);
            // Logon moves to RemoteSessionLoggedOn, and PreLogon above keeps the state.
            RemoteSessionLoggedOutState.AddTransitionFn(EventIds.Logon, RemoteSessionLoggedOut_OnLogon, RemoteSessionLoggedOnState);
            // Before logon, losing either the remote or the console connection ends the machine in
            // Final.
            RemoteSessionLoggedOutState.AddTransitionFn(EventIds.RemoteDisconnect, RemoteSessionLoggedOut_OnRemoteDisconnect, FinalState);
            RemoteSessionLoggedOutState.AddTransitionFn( EventIds.ConsoleDisconnect, RemoteSessionLoggedOut_OnConsoleDisconnect, FinalState );
            // PowerSuspend falls back to ConsoleLoggedOut, while Shutdown keeps the state. No
            // CtrlAltDel entry exists for this state.
            RemoteSessionLoggedOutState.AddTransitionFn( EventIds.PowerSuspend, RemoteSessionLoggedOut_OnPowerSuspend, ConsoleLoggedOutState );
            RemoteSessionLoggedOutState.AddTransitionFn( EventIds.Shutdown, RemoteSessionLoggedOut_OnShutdown, RemoteSessionLoggedOutState );
            RemoteSessionLoggedOutState.AddTransitionFn( EventIds.ServiceStop, RemoteSessionLoggedOut_OnServiceStop, FinalState );

            // RemoteSessionLoggedOn
            RemoteSessionLoggedOnState.AddTransitionFn( EventIds.PreLogoff, RemoteSessionLoggedOn_OnPreLogoff, RemoteSessionLoggedOnState );
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                RemoteSessionLoggedOnState.AddTransitionFn(EventIds.Logoff, RemoteSessionLoggedOn_OnLogoff, FinalState);
            }
            else
            {
                RemoteSessionLoggedOnState.AddTransitionFn(EventIds.Logoff, RemoteSessionLoggedOn_OnLogoff, RemoteSessionLoggingOffState);
            }
            // Lock moves to RemoteSessionLocked; Unlock there returns here.
            RemoteSessionLoggedOnState.AddTransitionFn( EventIds.Lock, RemoteSessionLoggedOn_OnLock, RemoteSessionLockedState );
            // After logon, RemoteDisconnect and ConsoleDisconnect both move to
            // RemoteSessionDisconnected rather than ending the machine.
            RemoteSessionLoggedOnState.AddTransitionFn(EventIds.RemoteDisconnect, RemoteSessionLoggedOn_OnRemoteDisconnect, RemoteSessionDisconnectedState);
            RemoteSessionLoggedOnState.AddTransitionFn(EventIds.ConsoleDisconnect, RemoteSessionLoggedOn_OnConsoleDisconnect, RemoteSessionDisconnectedState);
            // A direct switch moves to RemoteConsoleLoggedOn. FusAccept instead moves to
            // RemoteSessionDisconnected, and FusNotice keeps the state.
            RemoteSessionLoggedOnState.AddTransitionFn(EventIds.SwitchToRemoteConsole, RemoteSessionLoggedOn_OnSwitchToRemoteConsole, RemoteConsoleLoggedOnState);
            RemoteSessionLoggedOnState.AddTransitionFn(EventIds.SwitchToRemoteConsoleFusNotice, RemoteSessionLoggedOn_OnSwitchToRemoteConsoleFusNotice, RemoteSessionLoggedOnState);
            RemoteSessionLoggedOnState.AddTransitionFn(EventIds.SwitchToRemoteConsoleFusAccept, RemoteSessionLoggedOn_OnSwitchToRemoteConsoleFusAccept, RemoteSessionDisconnectedState);
            // PowerSuspend falls back to ConsoleLocked, while Shutdown keeps the state.
            RemoteSessionLoggedOnState.AddTransitionFn( EventIds.PowerSuspend, RemoteSessionLoggedOn_OnPowerSuspend, ConsoleLockedState );
            RemoteSessionLoggedOnState.AddTransitionFn( EventIds.Shutdown, RemoteSessionLoggedOn_OnShutdown, RemoteSessionLoggedOnState );
            RemoteSessionLoggedOnState.AddTransitionFn( EventIds.ServiceStop, RemoteSessionLoggedOn_OnServiceStop, FinalState );
            RemoteSessionLoggedOnState.AddTransitionFn(EventIds.LogoffUserCmd, RemoteSessionLoggedOn_OnLogoffUserCmd, RemoteSessionLoggedOnState);
            // Both user commands keep the state; the matching Logoff and disconnect events perform
            // the move.
            RemoteSessionLoggedOnState.AddTransitionFn(EventIds.DisconnectUserCmd, RemoteSessionLoggedOn_OnDisconnectUserCmd, RemoteSessionLoggedOnState);


            // This registration belongs to RemoteConsoleLoggedOn, not RemoteSessionLoggedOn. It
            // maps the console disconnect to ConsoleDisconnected, so anyone reviewing that state's
            // events must include this line.
            RemoteConsoleLoggedOnState.AddTransitionFn(EventIds.ConsoleDisconnect, RemoteConsoleLoggedOn_OnConsoleDisconnect, ConsoleDisconnectedState);

            //RemoteSessionLocked
            RemoteSessionLockedState.AddTransitionFn(EventIds.PreLogoff, RemoteSessionLocked_OnPreLogoff, RemoteSessionLockedState);
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                RemoteSessionLockedState.AddTransitionFn(EventIds.Logoff, RemoteSessionLocked_OnLogoff, FinalState);
            }
            else
            {
                RemoteSessionLockedState.AddTransitionFn(EventIds.Logoff, RemoteSessionLocked_OnLogoff, RemoteSessionLoggingOffState);
            }
            // Unlock returns to RemoteSessionLoggedOn.
            RemoteSessionLockedState.AddTransitionFn(EventIds.Unlock, RemoteSessionLocked_OnUnlock, RemoteSessionLoggedOnState);
            // Both kinds of disconnect move the locked session to RemoteSessionDisconnected, the
            // same target used from the logged-on state.
            RemoteSessionLockedState.AddTransitionFn(EventIds.RemoteDisconnect, RemoteSessionLocked_OnRemoteDisconnect, RemoteSessionDisconnectedState);
            RemoteSessionLockedState.AddTransitionFn(EventIds.ConsoleDisconnect, RemoteSessionLocked_OnConsoleDisconnect, RemoteSessionDisconnectedState);
            // A direct switch moves to RemoteConsoleLoggedOn and FusNotice keeps the state. No
            // SwitchToRemoteConsoleFusAccept entry exists for RemoteSessionLocked.
            RemoteSessionLockedState.AddTransitionFn(EventIds.SwitchToRemoteConsole, RemoteSessionLocked_OnSwitchToRemoteConsole, RemoteConsoleLoggedOnState);
            RemoteSessionLockedState.AddTransitionFn(EventIds.SwitchToRemoteConsoleFusNotice, RemoteSessionLocked_OnSwitchToRemoteConsoleFusNotice, RemoteSessionLockedState);
            // PowerSuspend falls back to ConsoleLocked, while Shutdown keeps the state.
            RemoteSessionLockedState.AddTransitionFn(EventIds.PowerSuspend, RemoteSessionLocked_OnPowerSuspend, ConsoleLockedState);
            RemoteSessionLockedState.AddTransitionFn(EventIds.Shutdown, RemoteSessionLocked_OnShutdown, RemoteSessionLockedState);
            RemoteSessionLockedState.AddTransitionFn(EventIds.ServiceStop, RemoteSessionLocked_OnServiceStop, FinalState);
            RemoteSessionLockedState.AddTransitionFn(EventIds.LogoffUserCmd, RemoteSessionLocked_OnLogoffUserCmd, RemoteSessionLockedState);
            RemoteSessionLockedState.AddTransitionFn(EventIds.DisconnectUserCmd, RemoteSessionLocked_OnDisconnectUserCmd, RemoteSessionLockedState);

            //RemoteSessionDisconnected
            RemoteSessionDisconnectedState.AddTransitionFn(EventIds.PreLogoff, RemoteSessionDisconnected_OnPreLogoff, RemoteSessionDisconnectedState);
            // Logoff from the disconnected remote session goes straight to Final whatever the
            // delayed logoff setting, like ConsoleDisconnected.
            RemoteSessionDisconnectedState.AddTransitionFn(EventIds.Logoff, RemoteSessionDisconnected_OnLogoff, FinalState);
            // A remote reconnect returns to RemoteSessionLoggedOn. ConsoleConnect lists two
            // targets, ConsoleLoggedOn and RemoteSessionLoggedOn.
            RemoteSessionDisconnectedState.AddTransitionFn(EventIds.RemoteConnect, RemoteSessionDisconnected_OnRemoteConnect, RemoteSessionLoggedOnState);
            RemoteSessionDisconnectedState.AddTransitionFn(EventIds.ConsoleConnect, RemoteSessionDisconnected_OnConsoleConnect, ConsoleLoggedOnState, RemoteSessionLoggedOnState);
            // SwitchToRemoteConsole moves to RemoteConsoleLoggedOn, the same target used from the
            // logged-on and locked remote session states.
            RemoteSessionDisconnectedState.AddTransitionFn(EventIds.SwitchToRemoteConsole, RemoteSessionDisconnected_OnSwitchToRemoteConsole, RemoteConsoleLoggedOnState);
            // PowerSuspend falls back to ConsoleLocked, while Shutdown and LogoffUserCmd keep the
            // state.
            RemoteSessionDisconnectedState.AddTransitionFn(EventIds.PowerSuspend, RemoteSessionDisconnected_OnPowerSuspend, ConsoleLockedState);
            RemoteSessionDisconnectedState.AddTransitionFn(EventIds.Shutdown, RemoteSessionDisconnected_OnShutdown, RemoteSessionDisconnectedState);
            RemoteSessionDisconnectedState.AddTransitionFn(EventIds.ServiceStop, RemoteSessionDisconnected_OnServiceStop, FinalState);
            RemoteSessionDisconnectedState.AddTransitionFn(EventIds.LogoffUserCmd, RemoteSessionDisconnected_OnLogoffUserCmd, RemoteSessionDisconnectedState);

            // RemoteSessionLoggingOff
            RemoteSessionLoggingOffState.AddTransitionFn( EventIds.RemoteDisconnect, RemoteSessionLoggingOff_OnRemoteDisconnect, FinalState );
            // RemoteSessionLoggingOff waits for RemoteDisconnect rather than ConsoleDisconnect,
            // plus PowerSuspend, Shutdown and ServiceStop. All four lead to Final.
            RemoteSessionLoggingOffState.AddTransitionFn( EventIds.PowerSuspend, RemoteSessionLoggingOff_OnPowerSuspend, FinalState );
            RemoteSessionLoggingOffState.AddTransitionFn( EventIds.Shutdown, RemoteSessionLoggingOff_OnShutdown, FinalState );
            RemoteSessionLoggingOffState.AddTransitionFn( EventIds.ServiceStop, RemoteSessionLoggingOff_OnServiceStop, FinalState );

            //And finally add them
            AddState(InitialState);
            // Twenty-one states are added, one call for each declaration above, Initial and Final
            // first. A new state needs both a declaration and an AddState call here.
            AddState(FinalState);
            AddState(ConsoleLoggedOutState);
            AddState(ConsoleLoggedOnState);
            AddState(ConsoleLockedState);
            AddState(ConsoleLockPendingState);
            AddState(ConsoleDisconnectedState);
            AddState(ConsoleLoggingOffState);
            AddState(RemoteConsoleLoggedOutState);
            AddState(RemoteConsoleLoggedOnState);
            AddState(RemoteConsoleLockedState);
            AddState(RemoteConsoleReconnectLockedState);
            AddState(RemoteConsoleDisconnectedLoggedOutState);
            AddState(RemoteConsoleDisconnectedLockPendingState);
            AddState(RemoteConsoleDisconnectedLockedState);
            AddState(RemoteConsoleLoggingOffState);
            AddState(RemoteSessionLoggedOutState);
            AddState(RemoteSessionLoggedOnState);
            AddState(RemoteSessionLockedState);
            AddState(RemoteSessionDisconnectedState);
            AddState(RemoteSessionLoggingOffState);

            //Finally, set the default and initial states.
            AnyStateEntryHandler  = Generic_AnyStateEntryHandler;
            // Runs after every AddState call and after the any-state entry handler is assigned. It
            // selects Initial by its id rather than by the local object.
            SetInitialState( StateIds.Initial );

            // Closes the trace opened by Enter at the start of the method.
            aFuncTrace.Exit();
        }
    }

    #endregion
}
