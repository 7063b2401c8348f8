/*
 * Handles events for Win7MainFsm's remote-console logged-on and locked states; each handler
 * receives the event and a FsmTransitionResult, acts on the session, usually marks the result
 * successful, and traces entry and exit. Several exit paths reset the session parameters to
 * Console and ActiveWindowStationConnected, send the broker a disconnect bracketed by copying and
 * deleting the feature usage keys, then call CleanupSession. Reconnect handlers reverse this with
 * Rdp, Connected and NotifyReconnect. Ctrl+Alt+Del handlers hand over to the local console either
 * by locking and injecting a SAS, or, when locked with recent input, by disconnecting and waiting
 * on the console session's FSM.
 */
using Obrotro.Diagnostics;
using Obrotro.Ica;
using Obrotro.Portica.Base;
using Obrotro.Portica.ICA;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using System;
using System.Collections.Generic;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;

namespace Obrotro.Portica
{
    internal partial class Win7MainFsm : WinBaseFsm
    {
        /// <summary>
        /// Ends this remote console session when the user moves to another remote session. The
        /// event must be an FsmEventSwitchToRemoteSession, because the cast result is used without
        /// a null check. The incoming SessionId and UserSid are only logged; all teardown uses this
        /// instance's own SessionId and SessionKey.
        /// </summary>
        private void RemoteConsoleLoggedOn_OnSwitchToRemoteSession(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            FsmEventSwitchToRemoteSession e = evt as FsmEventSwitchToRemoteSession;
            func.Log("SwitchToRemoteSession from SessionId: {0} UserSid: {1}", e.SessionId, e.UserSid);

            // Session parameters are reset before the broker notification, and CleanupSession runs
            // last, after the feature usage keys are deleted; the other full teardown handlers in
            // this file keep the same order.
            SessionParametersDestroyRemoteConsoleInfo();
            SessionParametersSetProtocol(Protocol.Console);
            SessionParametersSetSessionState(Session_State.ActiveWindowStationConnected);
            // The feature usage keys are copied under SessionKey's string form just before
            // NotifyDisconnect and deleted right after, so they exist only for the span of that
            // notification; keep the three calls together and in this order.
            CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(this.SessionKey, this.SessionId);
            DeleteFeatureUsageFlagKeys();
            // Passes EndSessionCaps.All, whereas the console-disconnect handlers pass
            // AllWithoutLockWorkstation.
            CleanupSession(EndSessionCaps.All, true);

            transitionResult.SetSuccess();
            func.Exit();
        }

        /// <summary>
        /// In the logged-on state a FUS notice only stops the SAS warning and logs: the session
        /// keeps running and the broker is not told, unlike the locked-state handler for the same
        /// event. The cast result is dereferenced unchecked, so the event must be an
        /// FsmEventSwitchToRemoteSessionFusNotice.
        /// </summary>
        private void RemoteConsoleLoggedOn_OnSwitchToRemoteSessionFusNotice(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            FsmEventSwitchToRemoteSessionFusNotice leaving = evt as FsmEventSwitchToRemoteSessionFusNotice;
            StopSasWarning();
            func.Log(FunctionTraceLevel.Info, "UserSid: {0}", leaving.UserSid);

            transitionResult.SetSuccess();
            func.Exit();
        }

        /// <summary>
        /// Same teardown as the plain switch handler, preceded by RequestStopShell; the event
        /// itself is not read.
        /// </summary>
        private void RemoteConsoleLoggedOn_OnSwitchToRemoteSessionFusAccept(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            RequestStopShell();
            SessionParametersDestroyRemoteConsoleInfo();
            SessionParametersSetProtocol(Protocol.Console);
            SessionParametersSetSessionState(Session_State.ActiveWindowStationConnected);
            CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(this.SessionKey, this.SessionId);
            DeleteFeatureUsageFlagKeys();
            CleanupSession(EndSessionCaps.All, true);

            transitionResult.SetSuccess();
            func.Exit();
        }

        /// <summary>
        /// Accepts the event without touching session parameters or notifying anyone; the
        /// transition simply succeeds.
        /// </summary>
        private void RemoteConsoleLoggedOn_OnRemoteDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            transitionResult.SetSuccess();
            func.Exit();
        }

        /// <summary>
        /// Reattaches the remote console: the display is switched first, then Rdp and Connected are
        /// recorded, and only then is the broker sent NotifyReconnect, the reverse of the
        /// disconnect sequence.
        /// </summary>
        private void RemoteConsoleLoggedOn_OnConsoleConnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            SwitchToRemoteConsoleDisplay(40, 200);
            SessionParametersSetProtocol(Protocol.Rdp);
            SessionParametersSetSessionState(Session_State.Connected);
            Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(SessionKey, SessionId);
            transitionResult.SetSuccess();
            func.Exit();
        }

        /// <summary>
        /// Same teardown as the switch handler, except that CleanupSession receives
        /// AllWithoutLockWorkstation instead of All.
        /// </summary>
        private void RemoteConsoleLoggedOn_OnConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            SessionParametersDestroyRemoteConsoleInfo();
            SessionParametersSetProtocol(Protocol.Console);
            SessionParametersSetSessionState(Session_State.ActiveWindowStationConnected);
            CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);
            DeleteFeatureUsageFlagKeys();
            CleanupSession(EndSessionCaps.AllWithoutLockWorkstation, true);

            transitionResult.SetSuccess();
            func.Exit();
        }

        /// <summary>
        /// Starts the shell once the user agent has registered; RequestStopShell in the FUS-accept
        /// and remote-disconnect handlers is its counterpart.
        /// </summary>
        private void RemoteConsoleLoggedOn_OnUserAgentRegistered(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            RequestStartShell();
            transitionResult.SetSuccess();
            func.Exit();
        }

        /// <summary>
        /// EA could have walked away leaving a connected ICA session, transferred to local, and suspended the remote console
        /// </summary>
        private void RemoteConsoleLoggedOn_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            // Cleans up with EndSessionCaps.All but neither resets the session parameters nor
            // notifies the broker, unlike the switch and disconnect handlers.
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            CleanupSession(EndSessionCaps.All, true);
            transitionResult.SetSuccess();
            func.Exit();
        }

        /// <summary>
        /// Accepts shutdown without any cleanup of its own.
        /// </summary>
        private void RemoteConsoleLoggedOn_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            transitionResult.SetSuccess();
            func.Exit();
        }

        /// <summary>
        /// Writes an event-log entry chosen by configuration: one pair when SAS notification is
        /// disabled, otherwise one entry for RpcaModes.LocalUserWins and another for any other
        /// mode. If HandleSasNotification then returns true, the handler returns at once and
        /// transitionResult is never marked successful on that path.
        /// </summary>
        private void RemoteConsoleLoggedOn_OnCtrlAltDel(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            func.AOLogSupport(FunctionTraceLevel.Prod, "ICA CONNECTION - Ctrl+Alt+Del detected. Transferring to Local Console.", new object[0]);

            if (!RemotePc.IsEnabled_SasNotification)
            {
                EventLog.ObrotroProvider.EventWriteEventCtrlAltDelSasDisabled("");
                // The account is formed as domain, backslash, user name; for example DomainName
                // "D" and UserName "U" give "D\U".
                EventLog.ObrotroProvider.EventWriteEventLocalUserTakeoverPCSasDisabled(Credentials.DomainName + "\\" + Credentials.UserName);
            }
            else if (RemotePc.RpcaMode == RpcaModes.LocalUserWins)
            {
                EventLog.ObrotroProvider.EventWriteEventCtrlAltDelSasEnabledLocalUser("");
            }
            else
            {
                EventLog.ObrotroProvider.EventWriteEventCtrlAltDelSasEnabledRemoteUser("");
            }

            if (HandleSasNotification())
            {
                func.Log("SaS notification has been handled");
                return;
            }
            else
            {
                // IsIcaSessionDisconnecting is set on the shared HotCache before any teardown step
                // runs; nothing in this handler clears it again.
                Singleton<HotCache>.Instance.IsIcaSessionDisconnecting = true;
                CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());
                Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);
                DeleteFeatureUsageFlagKeys();

                SessionParametersDestroyRemoteConsoleInfo();

                // Lock session using LockWorkstation for mitigating PolSeDebug
                if (!SessionLockedEvent.Reset())
                {
                    func.Log(FunctionTraceLevel.Warn, "Failed to reset SessionLockedEvent");
                }
                RequestLockWorkstation(false);

                func.Log("Begin to wait up to 5 seconds for session to be locked");
                // Waits at most 5000 ms; on timeout the handler only logs and carries on, so the
                // SAS is injected whether or not the lock was observed.
                if (!SessionLockedEvent.WaitOne(5000))
                {
                    func.Log("Timeout waiting for session to be locked");
                }
                func.Log("Finished to wait for session to be locked");

                // A failed injection is only logged; the fixed 1000 ms sleep follows either way
                // and blocks the calling thread for that second.
                if (!SAS.InjectSAS())
                {
                    func.Log(FunctionTraceLevel.Warn, "SAS.InjectSAS failed");
                }

                func.Log("Begin to wait 1 second for injected SAS to be taken into account");
                Thread.Sleep(1000);
                func.Log("Finished to wait for injected SAS to be taken into account");

                // A lock was already requested above, so cleanup passes AllWithoutLockWorkstation.
                CleanupSession(EndSessionCaps.AllWithoutLockWorkstation, true);

                try
                {
                    // Exceptions from the post-connect step are logged and swallowed, so the
                    // transition is still marked successful.
                    Generic_PostConsoleConnect(Username, Domain, true);
                }
                catch (Exception e)
                {
                    func.Except(e);
                }
            }

            transitionResult.SetSuccess();
            func.Exit();
        }

        /// <summary>
        /// This can occur if ServerStart is busy getting the username for example.  
        /// In that case we need to end the initial winstation sessions that ServerStart started, as we don't want to go to local console
        /// </summary>
        private void RemoteConsoleLoggedOn_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            // Ends the session with All; no broker notification or parameter reset is done here.
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            CleanupSession(EndSessionCaps.All, true);
            transitionResult.SetSuccess();
            func.Exit();
        }

        /// <summary>
        /// Only adds tracing around Generic_OnLogoffUserCmd; this wrapper does not set
        /// transitionResult itself.
        /// </summary>
        private void RemoteConsoleLoggedOn_OnLogoffUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            Generic_OnLogoffUserCmd(evt, transitionResult);
            func.Exit();
        }

        /// <summary>
        /// An exception from the shared disconnect handler is logged and turned into SetFailure;
        /// otherwise the result is whatever the shared handler set.
        /// </summary>
        private void RemoteConsoleLoggedOn_OnDisconnectUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                Generic_RemoteConsole_OnDisconnectUserCmd(evt, transitionResult);
            }
            catch (Exception e)
            {
                func.Except(e);
                transitionResult.SetFailure();
            }
            func.Exit();
        }

        /// <summary>
        /// Runs the shared takeover handler and only if it reported success tears this session down
        /// with All and calls the post-connect step. An exception from the shared handler or the
        /// teardown marks failure; one from Generic_PostConsoleConnect alone is logged and leaves
        /// the success result in place.
        /// </summary>
        private void RemoteConsoleLoggedOn_OnRemotePCTakeoverControl(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                Generic_RemoteConsole_OnRemotePCTakeoverControl(evt, transitionResult);
                if (transitionResult.IsSuccess)
                {
                    CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());
                    Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(this.SessionKey, this.SessionId);
                    DeleteFeatureUsageFlagKeys();

                    SessionParametersDestroyRemoteConsoleInfo();
                    CleanupSession(EndSessionCaps.All, true);

                    try
                    {
                        Generic_PostConsoleConnect(Username, Domain, true);
                    }
                    catch (Exception e)
                    {
                        func.Except(e);
                    }
                }
            }
            catch (Exception e)
            {
                func.Except(e);
                transitionResult.SetFailure();
            }
            func.Exit();
        }

        ///
        /// SessionLocked
        ///

        private void RemoteConsoleLocked_OnPreLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            // Before logoff, notifies the print manager with this SessionId and the user token,
            // and records the logoff with Euem.
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            Singleton<PrintManager>.Instance.NotifyUserLogoff(SessionId, UserTokenHandle);
            Singleton<Euem>.Instance.RecordLogOff(SessionId);
            transitionResult.SetSuccess();
            func.Exit();
        }

        /// <summary>
        /// Order matters here: the pre-logoff flag and notice come before any teardown, and the
        /// session parameters and FSM are destroyed only after the notifications that still use
        /// SessionKey and UserSid.
        /// </summary>
        private void RemoteConsoleLocked_OnLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            SessionParametersSetSessionInPreLogoff(true);

            // notify state prelogoff to user agent
            Singleton<BrokerAgentFacade>.Instance.NotifyPreLogoff(this.SessionKey, this.SessionId);

            // With delayed logoff notification enabled, the broker logoff notice is skipped here
            // and the session parameters and FSM are kept alive below.
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());
                Singleton<BrokerAgentFacade>.Instance.NotifyLogoff(this.SessionKey, this.SessionId);
                DeleteFeatureUsageFlagKeys();
            }

            CleanupSession(EndSessionCaps.All, true);

            // collect data for CEIP
            CeipLogSessionTerminateEvent();

            Singleton<PrintManager>.Instance.NotifyRemoteConsoleLogoff(UserSid);

            // notify state transfer 
            Singleton<StateManager>.Instance.NotifyRemoteConsoleLogoff(UserSid);

            // If SaP Win7 feature is enabled, the winFsm and Session will stay alive, will be destroyed during logoff method of winFsm
            if (!PorticaService.IsDelayLogoffNotificationEnabled)
            {
                // We can destroy the SessionKey now, because we're finishing processing for this SessionKey - which will never be re-used.
                SessionParametersDestroyAllExceptSessionKey();
                // The SessionKey is destroyed only after all other parameters, so it stays
                // available until the rest is gone.
                SessionParametersDestroySessionKey();

                // The FSM removal is requested from inside its own handler; the calls after it
                // still read UserSid from this instance.
                Singleton<SessionManager>.Instance.DestroyWinFsm(SessionId);
            }

            // Access rights on all three communication channels are removed for UserSid whether or
            // not the FSM was destroyed above.
            RemoveUserAccessRightsFromCommunicationChannelUserAgent(UserSid);
            RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(UserSid);
            RemoveUserAccessRightsFromCommunicationChannelIcaIface(UserSid);

            transitionResult.SetSuccess();
            func.Exit();
        }

        /// <summary>
        /// The user has unlocked
        /// </summary>
        private void RemoteConsoleLocked_OnUnlock(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            // Informs the print manager (per session with the token, and per SID) and the state
            // manager of the unlock; no session parameter changes and no broker notification
            // happen.
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            func.AOLogSupport(FunctionTraceLevel.Verbose, "ICA CONNECTION - Reconnecting session for User with SID {0}", UserSid);

            Singleton<PrintManager>.Instance.NotifyUserUnlock(SessionId, UserTokenHandle);
            Singleton<PrintManager>.Instance.NotifyRemoteConsoleUnlock(UserSid);

            Singleton<StateManager>.Instance.NotifyRemoteConsoleUnlock(UserSid);

            transitionResult.SetSuccess();
            func.Exit();
        }

        private void RemoteConsoleLocked_OnRemoteConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // The event must be an FsmEventRemoteConsoleDisconnect. Its Reason picks the text
            // appended to the log line: BROKENCLASS.Terminate gives "…Disconnect reason:
            // Terminate", and any value outside the four listed cases gives "Unknown".
            FsmEventRemoteConsoleDisconnect leaving = evt as FsmEventRemoteConsoleDisconnect;

            string msg = "ICA CONNECTION - Locked remote connection is being disconnected. Disconnect reason: ";
            switch (leaving.Reason)
            {
                case BROKENCLASS.Unexpected:
                    msg += "Unexpected";
                    break;
                case BROKENCLASS.Disconnect:
                    msg += "Disconnect";
                    break;
                case BROKENCLASS.Terminate:
                    msg += "Terminate";
                    break;
                case BROKENCLASS.DisconnectForAcrReconnection:
                    msg += "Disconnect for Acr reconnection";
                    break;
                default:
                    msg += "Unknown";
                    break;
            }

            func.AOLogSupport(FunctionTraceLevel.Prod, msg);

            // Becomes the second argument to CleanupSession; it is true only when
            // RemotePc.IsEnabled, so with remote PC disabled cleanup runs with false.
            bool restartLRPAfterEndSession = false;

            RequestStopShell();
            SessionParametersDestroyRemoteConsoleInfo();
            SessionParametersSetProtocol(Protocol.Console);
            SessionParametersSetSessionState(Session_State.ActiveWindowStationConnected);
            CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);
            DeleteFeatureUsageFlagKeys();
            if (RemotePc.IsEnabled)
            {
                restartLRPAfterEndSession = true;   //do not stop LRP when case block will execute
            }
            // Unlike the other handlers, this one passes the disconnect Reason on to
            // CleanupSession.
            CleanupSession(EndSessionCaps.All, restartLRPAfterEndSession, leaving.Reason);

            transitionResult.SetSuccess();
            func.Exit();
        }

        /// <summary>
        /// Same teardown as the logged-on switch handler; the event's SessionId and UserSid are
        /// only logged, and the event must be an FsmEventSwitchToRemoteSession.
        /// </summary>
        private void RemoteConsoleLocked_OnSwitchToRemoteSession(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            FsmEventSwitchToRemoteSession e = evt as FsmEventSwitchToRemoteSession;
            func.Log("SwitchToRemoteSession from SessionId: {0} UserSid: {1}", e.SessionId, e.UserSid);

            SessionParametersDestroyRemoteConsoleInfo();
            SessionParametersSetProtocol(Protocol.Console);
            SessionParametersSetSessionState(Session_State.ActiveWindowStationConnected);
            CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(this.SessionKey, this.SessionId);
            DeleteFeatureUsageFlagKeys();
            CleanupSession(EndSessionCaps.All, true);

            transitionResult.SetSuccess();
            func.Exit();
        }

        /// <summary>
        /// In the locked state a FUS notice ends the session: after stopping the SAS warning it
        /// notifies the broker and cleans up with All, but without resetting the session parameters
        /// first.
        /// </summary>
        private void RemoteConsoleLocked_OnSwitchToRemoteSessionFusNotice(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            FsmEventSwitchToRemoteSessionFusNotice leaving = evt as FsmEventSwitchToRemoteSessionFusNotice;
            StopSasWarning();
            func.Log(FunctionTraceLevel.Info, "UserSid: {0}", leaving.UserSid);

            CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(this.SessionKey, this.SessionId);
            DeleteFeatureUsageFlagKeys();
            CleanupSession(EndSessionCaps.All, true);

            transitionResult.SetSuccess();
            func.Exit();
        }

        /// <summary>
        /// Only sends the broker disconnect and cleans up; unlike the logged-on version it neither
        /// stops the shell nor resets the session parameters.
        /// </summary>
        private void RemoteConsoleLocked_OnSwitchToRemoteSessionFusAccept(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(this.SessionKey, this.SessionId);
            DeleteFeatureUsageFlagKeys();
            CleanupSession(EndSessionCaps.All, true);

            transitionResult.SetSuccess();
            func.Exit();
        }

        /// <summary>
        /// Same reconnect sequence as the logged-on state: the display switch comes before the
        /// state change and the broker notice.
        /// </summary>
        private void RemoteConsoleLocked_OnConsoleConnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            SwitchToRemoteConsoleDisplay(40, 200);
            SessionParametersSetProtocol(Protocol.Rdp);
            SessionParametersSetSessionState(Session_State.Connected);
            Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(SessionKey, SessionId);
            transitionResult.SetSuccess();
            func.Exit();
        }

        /// <summary>
        /// Same teardown as the logged-on console disconnect, with AllWithoutLockWorkstation.
        /// </summary>
        private void RemoteConsoleLocked_OnConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            SessionParametersDestroyRemoteConsoleInfo();
            SessionParametersSetProtocol(Protocol.Console);
            SessionParametersSetSessionState(Session_State.ActiveWindowStationConnected);
            CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);
            DeleteFeatureUsageFlagKeys();
            CleanupSession(EndSessionCaps.AllWithoutLockWorkstation, true);

            transitionResult.SetSuccess();
            func.Exit();
        }

        /// <summary>
        /// EA could have walked away leaving a connected ICA session, transferred to local, and then the remote console gets suspended
        /// </summary>
        private void RemoteConsoleLocked_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            // Cleanup with All only; the broker is not notified and the parameters are not reset.
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            CleanupSession(EndSessionCaps.All, true);
            transitionResult.SetSuccess();
            func.Exit();
        }

        /// <summary>
        /// Accepts shutdown without any cleanup of its own.
        /// </summary>
        private void RemoteConsoleLocked_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            transitionResult.SetSuccess();
            func.Exit();
        }

        /// <summary>
        /// Unlike the logged-on handler, this one writes no event-log entries and requests no lock.
        /// If HandleSasNotification returns true, the handler again returns without setting the
        /// result; otherwise recent input decides between an early console disconnect and SAS
        /// injection.
        /// </summary>
        private void RemoteConsoleLocked_OnCtrlAltDel(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            if (HandleSasNotification())
            {
                func.Log("SaS notification has been handled");
                return;
            }
            else
            {

                // Set to true only when GetLastInputInfo succeeds and the last input is no older
                // than ConsoleDisconnectOnCADTimeout seconds. With a timeout of 30, input 12 s ago
                // gives true and input 45 s ago gives false. If the input time cannot be read, the
                // flag stays false and the SAS path runs.
                bool bUseEarlyConsoleDisconnect = false;
                uint lastInputTicks;
                if (GetLastInputInfo(out lastInputTicks))
                {
                    // Environment.TickCount is cast to uint to match lastInputTicks before the
                    // elapsed time is computed.
                    TimeSpan elapsedLastInput = Utilities.ElapsedTimeSpan(lastInputTicks, (uint)Environment.TickCount);
                    TimeSpan cadTimeout = new TimeSpan(0, 0, (int)PorticaService.ConsoleDisconnectOnCADTimeout);
                    func.Log("ElapsedTimeSpan: {0} ConsoleDisconnectOnCADTimeout: {1}", elapsedLastInput, cadTimeout);
                    if (elapsedLastInput <= cadTimeout)
                    {
                        bUseEarlyConsoleDisconnect = true;
                    }
                }
                else
                {
                    func.Log(FunctionTraceLevel.Warn, "Unable to retrieve LastInputInfo sessionId: {0}", SessionId);
                }

                CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());
                Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(this.SessionKey, this.SessionId);
                DeleteFeatureUsageFlagKeys();

                // Done before branching, so both paths run with the remote console info already
                // removed.
                SessionParametersDestroyRemoteConsoleInfo();

                if (bUseEarlyConsoleDisconnect)
                {
                    // Here cleanup gets false as its second argument, while the SAS path below
                    // passes true.
                    CleanupSession(EndSessionCaps.AllWithoutLockWorkstation, false);
                    // The event is reset before the disconnect request, so only a console FSM
                    // created after it can signal the wait.
                    Singleton<SessionManager>.Instance.ConsoleSessionFsmCreatedEvent.Reset();

                    RequestWtsDisconnectSession(SessionId, true);

                    func.Log(FunctionTraceLevel.Info, "Begin to wait for new ConsoleSession FSM to be created");

                    bool resultWait = false;
                    try
                    {
                        // Waits up to 60000 ms; an exception is logged and leaves resultWait
                        // false, which leads to the fallback below.
                        resultWait = Singleton<SessionManager>.Instance.ConsoleSessionFsmCreatedEvent.WaitOne(60 * 1000);
                    }
                    catch (Exception e)
                    {
                        func.Except(e);
                    }
                    func.Log(FunctionTraceLevel.Info, "Finished to wait for new ConsoleSession FSM to be created with {0}", resultWait ? "success" : "failure (timeout)");

                    if (resultWait)
                    {
                        WinBaseFsm consoleSessionWinFsm = Singleton<SessionManager>.Instance.RetrieveConsoleWinFsm();
                        if (consoleSessionWinFsm != null)
                        {
                            // The event is built with 60000 and the handler then waits up to 60000
                            // ms on its ProcessIndicator; resultWait then reflects only whether
                            // that indicator was signalled in time, not the outcome of the switch.
                            FsmEventSwitchDisplayToLocal switchDisplToLocal = new FsmEventSwitchDisplayToLocal(60 * 1000);
                            consoleSessionWinFsm.PostQueuedEvent(switchDisplToLocal);

                            func.Log(FunctionTraceLevel.Info, "Begin to wait for ConsoleSession FSM to switch display to local");
                            resultWait = switchDisplToLocal.ProcessIndicator.WaitOne(60 * 1000);
                            func.Log(FunctionTraceLevel.Info, "Finished to wait for ConsoleSession FSM to switch display to local");
                        }
                        else
                        {
                            // Finding no console FSM counts as failure, so the fallback below
                            // runs.
                            resultWait = false;
                        }
                    }

                    if (!resultWait)
                    {
                        func.Log(FunctionTraceLevel.Warn, "Unable or failed to call DisplayManager.SwitchDisplayToLocal from ConsoleSession => attempt switching display to local from current session");
                        // Fallback from this session's side when the console FSM was not created,
                        // was not found, or did not signal in time; a failure here is only logged.
                        if (!DisplayManager.SwitchDisplayToLocal(true))
                        {
                            func.Log(FunctionTraceLevel.Warn, "DisplayManager.SwitchDisplayToLocal failed");
                        }
                    }

                    // Ending KVM control and re-enabling the HID digitizer devices happen only on
                    // the early-disconnect path.
                    Singleton<KVMControl>.Instance.SessionEnd();

                    EnableDisableHIDDigitizerInputDevices(true);
                }
                else
                {

                    // SAS path: inject, wait a fixed 1 s, then clean up without the lock step.
                    if (!SAS.InjectSAS())
                    {
                        func.Log(FunctionTraceLevel.Warn, "SAS.InjectSAS failed");
                    }

                    func.Log("Begin to wait 1 second for injected SAS to be taken into account");
                    Thread.Sleep(1000);
                    func.Log("Finished to wait for injected SAS to be taken into account");

                    CleanupSession(EndSessionCaps.AllWithoutLockWorkstation, true);
                }

                try
                {
                    // Both paths reach this step; its exceptions are logged and the transition
                    // still succeeds.
                    Generic_PostConsoleConnect(Username, Domain, true);
                }
                catch (Exception e)
                {
                    func.Except(e);
                }
            }

            transitionResult.SetSuccess();
            func.Exit();
        }

        /// <summary>
        ///  The FSM is probably in the middle of execuing code when it receives the service stop event (see: Queue.Service == Queue.FsmServiceStopEvent).  
        ///  This can occur if ServerStart is busy getting the username for example.  
        ///  In that case we need to end the initial winstation sessions that ServerStart started, as we don't want to go to local console
        /// </summary>
        private void RemoteConsoleLocked_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Cleanup with All only, as in the logged-on state.
            CleanupSession(EndSessionCaps.All, true);
            transitionResult.SetSuccess();
            func.Exit();
        }

        /// <summary>
        /// Only adds tracing around Generic_OnLogoffUserCmd; this wrapper does not set
        /// transitionResult itself.
        /// </summary>
        private void RemoteConsoleLocked_OnLogoffUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            Generic_OnLogoffUserCmd(evt, transitionResult);
            func.Exit();
        }

        /// <summary>
        /// An exception from the shared handler is logged and becomes SetFailure; otherwise the
        /// shared handler's result stands.
        /// </summary>
        private void RemoteConsoleLocked_OnDisconnectUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                Generic_RemoteConsole_OnDisconnectUserCmd(evt, transitionResult);
            }
            catch (Exception e)
            {
                func.Except(e);
                transitionResult.SetFailure();
            }
            func.Exit();
        }

        /// <summary>
        /// Mirrors the logged-on takeover handler, except that cleanup passes
        /// AllWithoutLockWorkstation instead of All; a post-connect exception is still only logged
        /// and keeps the success result.
        /// </summary>
        private void RemoteConsoleLocked_OnRemotePCTakeoverControl(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace func = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                Generic_RemoteConsole_OnRemotePCTakeoverControl(evt, transitionResult);
                if (transitionResult.IsSuccess)
                {
                    CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());
                    Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(this.SessionKey, this.SessionId);
                    DeleteFeatureUsageFlagKeys();

                    SessionParametersDestroyRemoteConsoleInfo();
                    CleanupSession(EndSessionCaps.AllWithoutLockWorkstation, true);

                    try
                    {
                        Generic_PostConsoleConnect(Username, Domain, true);
                    }
                    catch (Exception e)
                    {
                        func.Except(e);
                    }
                }
            }
            catch (Exception e)
            {
                func.Except(e);
                transitionResult.SetFailure();
            }
            func.Exit();
        }
    }
}
