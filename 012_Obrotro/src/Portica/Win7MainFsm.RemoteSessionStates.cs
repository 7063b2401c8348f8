using System;
using System.Reflection;
using System.Threading;

using Obrotro.Portica.Base;
using Obrotro.Portica.Interop;
using Obrotro.Utils.Diagnostics;
using Obrotro.Ica;

namespace Obrotro.Portica
{
    internal partial class Win7MainFsm : WinBaseFsm
    {
        #region Transition handlers defined in the RemoteSessionLoggedOut state (AUTO-GENERATED)

        /*
        * 
        * State: REMOTE_SESSION_LOGGED_OUT
        * State0:RemoteSessionLoggedOut state.
        * 
        * Message Handler: OnShutdown 
        * 
        */
        private void RemoteSessionLoggedOut_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {

            // Shutdown and service stop are accepted without any cleanup in every remote session
            // state in this file.
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // do nothing
            transitionResult.SetSuccess();

            ft.Exit();

        }


        /*
        * 
        * State: REMOTE_SESSION_LOGGED_OUT
        * State0:RemoteSessionLoggedOut state.
        * 
        * Message Handler: OnServiceStop 
        * 
        */
        private void RemoteSessionLoggedOut_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {

            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // do nothing
            transitionResult.SetSuccess();

            ft.Exit();

        }

        #endregion



        #region Transition handlers defined in the RemoteSessionLoggedOn state (AUTO-GENERATED)

        /*
        * 
        * State: REMOTE_SESSION_LOGGED_ON
        * State0:Main.RemoteSessionLoggedOn state.
        * 
        * Message Handler: OnSwitchToRemoteConsoleFusNotice 
        * 
        */


        private void RemoteSessionLoggedOn_OnSwitchToRemoteConsoleFusNotice(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            FsmEventSwitchToRemoteConsoleFusNotice evtSwitchToRemoteConsoleFusNotice = evt as FsmEventSwitchToRemoteConsoleFusNotice;
            // The cast uses "as", so an event of any other type gives null and the log line throws
            // NullReferenceException; this handler relies on the dispatcher routing only
            // FsmEventSwitchToRemoteConsoleFusNotice here.
            ft.Log(FunctionTraceLevel.Flow,"UserSid: {0}", evtSwitchToRemoteConsoleFusNotice.UserSid);

            // The notice is only logged; the real work for a switch to the remote console happens
            // when the accept event arrives.
            transitionResult.SetSuccess();

            ft.Exit();
        }


        /*
        * 
        * State: REMOTE_SESSION_LOGGED_ON
        * State0:Main.RemoteSessionLoggedOn state.
        * 
        * Message Handler: OnSwitchToRemoteConsoleFusAccept 
        * 
        */


        private void RemoteSessionLoggedOn_OnSwitchToRemoteConsoleFusAccept(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            FsmEventSwitchToRemoteConsoleFusAccept evtSwitchToRemoteConsoleFusAccept = evt as FsmEventSwitchToRemoteConsoleFusAccept;

            // Alter session for disconnection (initial disconnection)
            SessionParametersDestroyRemoteSessionInfo();
            SessionParametersSetProtocol(Ica.Protocol.None);
            SessionParametersSetSessionState(Ica.Session_State.Disconnected);
            // The feature usage flag keys are copied under the session id and key just before the
            // broker call and deleted right after, so NotifyDisconnect can read them; the same
            // copy, notify, delete bracket wraps every broker disconnect and logoff in this file.
            CopyFeatureUsageFlagKeys(SessionId, SessionKey.ToString());
            Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(SessionKey, SessionId);
            DeleteFeatureUsageFlagKeys();
           // Only now is another session's state machine involved; everything above concerns this
           // session alone, so the broker already sees this session as disconnected before the
           // remote console one is told about the switch.
           WinBaseFsm winFsm = null;
            if (Singleton<SessionManager>.Instance.LookupRemoteConsoleFsm(out winFsm))
            {
                ft.Log("Found FSM for remote console with UserSid: {0} => forward SwitchToRemoteConsoleFusAccept to remote console FSM", winFsm.UserSid);
                // A new event object is built instead of reposting evt, because evt still belongs
                // to this state machine's transition and the wait below needs an indicator owned
                // by the forwarded event.
                FsmEventSwitchToRemoteConsoleFusAccept evt2 = new FsmEventSwitchToRemoteConsoleFusAccept(evtSwitchToRemoteConsoleFusAccept.NotificationType);
                winFsm.PostQueuedEvent(evt2);
                // wait till the desktop session has handled the remote console notice transition
                evt2.ProcessIndicator.WaitOne(Timeout.Infinite);
            }

            transitionResult.SetSuccess();

            ft.Exit();
        }


        /*
        * 
        * State: REMOTE_SESSION_LOGGED_ON
        * State0:Main.RemoteSessionLoggedOn state.
        * 
        * Message Handler: OnPreLogoff 
        * 
        */

       private void RemoteSessionLoggedOn_OnPreLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
       {

          FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

          // This transition is executed while the user logoff process is ongoing
          // XP executes the pre-logoff IPI sequence of events at this point.
          // Win7 executes it during the logoff transition below.

          // Perform cleanup related to printing
          Singleton<PrintManager>.Instance.NotifyUserLogoff(this.SessionId, this.UserTokenHandle);

          // Only printing is cleaned up at pre-logoff; everything that touches the broker waits
          // for the OnLogoff event.
          transitionResult.SetSuccess();

          ft.Exit();

       }


       /*
        * 
        * State: REMOTE_SESSION_LOGGED_ON
        * State0:Main.RemoteSessionLoggedOn state.
        * 
        * Message Handler: OnLogoff 
        * 
        */
       private void RemoteSessionLoggedOn_OnLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
       {

            
          FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

          // LSA sends us this ICA specific logoff event once the user logoff process scenario is completed.

          // Mark the session as in Pre-Logoff, i.e. the Shell has been killed, but the client has not yet disconnected
          this.SessionParametersSetSessionInPreLogoff(true);

          // Send pre-logoff notification to the broker agent
          Singleton<BrokerAgentFacade>.Instance.NotifyPreLogoff(this.SessionKey, this.SessionId);

          // If the agent is built with the lazy Broker integration,
          // keep the Session object alive until the Client disconnects
          if (!PorticaService.IsDelayLogoffNotificationEnabled)
          {
             // Update state in broker
             CopyFeatureUsageFlagKeys(this.SessionId, this.SessionKey.ToString());
             // When delayed logoff notification is enabled, NotifyLogoff, the parameter cleanup
             // and DestroyWinFsm are all skipped here, and the session and its state machine stay
             // alive until the client disconnects.
             Singleton<BrokerAgentFacade>.Instance.NotifyLogoff(this.SessionKey, this.SessionId);
             DeleteFeatureUsageFlagKeys();
          }

          // Perform cleanup related to printing
          Singleton<PrintManager>.Instance.NotifyRemoteSessionLogoff(this.UserSid);

          // Perform cleanup related to state management
          Singleton<StateManager>.Instance.NotifyRemoteSessionLogoff(this.UserSid);

          // Regardless of whether the client disconnected yet or not,
          // destroy user logon relevant information from Portica's internal session information management
          // As of now the client must not use it anymore, however, just in case the client needs it
          // during/after the clients disconnect (former/og Hydra event#38 )
          if (!PorticaService.IsDelayLogoffNotificationEnabled)
          {
             // The session key is destroyed in a separate step after everything else, so it stays
             // available until the very end of the cleanup.
             SessionParametersDestroyAllExceptSessionKey();
          }

          // cleanup session key
          if (!PorticaService.IsDelayLogoffNotificationEnabled)
          {
             // finally destroy session key
             SessionParametersDestroySessionKey();

             // And destroy the finite state machine for the user session
             Singleton<SessionManager>.Instance.DestroyWinFsm(this.SessionId);
          }


          // Remove user related access rights from infrastructure communication channels
          RemoveUserAccessRightsFromCommunicationChannelUserAgent(this.UserSid);
          // Access rights are removed on every logoff, whether or not logoff notification is
          // delayed, because the user is gone even if the session object lives on.
          RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(this.UserSid);
          RemoveUserAccessRightsFromCommunicationChannelIcaIface(this.UserSid);

          // By this point this state machine may already have been handed to DestroyWinFsm, so
          // nothing after this line should depend on its session parameters, which are already
          // cleared when logoff notification is not delayed.
          transitionResult.SetSuccess();

          ft.Exit();

       }


       /*
        * 
        * State: REMOTE_SESSION_LOGGED_ON
        * State0:Main.RemoteSessionLoggedOn state.
        * 
        * Message Handler: OnLock 
        * 
        */
       private void RemoteSessionLoggedOn_OnLock(FsmEvent evt, FsmTransitionResult transitionResult)
       {

          FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

          // User locked workstation or RDP session is minimized
          this.SetSessionInLockedStateEvent();

          // SetSessionInLockedStateEvent is the only work done here; the printing and state
          // manager unlock notifications happen in the locked state's OnUnlock handler.
          transitionResult.SetSuccess();

          ft.Exit();

       }


       /*
        * 
        * State: REMOTE_SESSION_LOGGED_ON
        * State0:Main.RemoteSessionLoggedOn state.
        * 
        * Message Handler: OnRemoteDisconnect 
        * 
        */
       private void RemoteSessionLoggedOn_OnRemoteDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
       {

          FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

          // Alter session for disconnection
          SessionParametersDestroyRemoteSessionInfo();
          SessionParametersSetProtocol(Ica.Protocol.None);
          SessionParametersSetSessionState(Ica.Session_State.Disconnected);
          CopyFeatureUsageFlagKeys(this.SessionId, this.SessionKey.ToString());
          Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(this.SessionKey, this.SessionId);
          // A disconnect clears only the remote session info, protocol and state; the session key,
          // user and the state machine itself survive so a later reconnect can reuse them.
          DeleteFeatureUsageFlagKeys();

          // Cleanup last information about potentially client-provided reconnect
          CleanupLastIsReconnect();

          // Cleanup last information about licence being checked out
          CleanupLastLicenseResult();

          // Last reset variable
          CleanupLastRemoteSessionValidateConnectionStatus();

          // Last reset variable
          CleanupLastBrokeredUserSid();

          // The four Cleanup calls reset the reconnect, license, validation and brokered-user
          // results kept from the last connect, so the next connect does not pick up stale values.
          transitionResult.SetSuccess();

          ft.Exit();


       }



       /*
        * 
        * State: REMOTE_SESSION_LOGGED_ON
        * State0:Main.RemoteSessionLoggedOn state.
        * 
        * Message Handler: OnConsoleDisconnect 
        * 
        */
       private void RemoteSessionLoggedOn_OnConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
       {

          FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

          // Alter session for disconnection
          SessionParametersDestroyRemoteSessionInfo();
          SessionParametersSetProtocol(Ica.Protocol.None);
          SessionParametersSetSessionState(Ica.Session_State.Disconnected);
          CopyFeatureUsageFlagKeys(this.SessionId, this.SessionKey.ToString());
          Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(this.SessionKey, this.SessionId);
          // A console disconnect in this state does exactly the same work as a remote disconnect.
          DeleteFeatureUsageFlagKeys();

          // Cleanup last information about potentially client-provided reconnect
          CleanupLastIsReconnect();

          // Cleanup last information about licence being checked out
          CleanupLastLicenseResult();

          // Last reset variable
          CleanupLastRemoteSessionValidateConnectionStatus();

          // Last reset variable
          CleanupLastBrokeredUserSid();
            
          transitionResult.SetSuccess();

            ft.Exit();
       }

       /*
        * 
        * State: REMOTE_SESSION_LOGGED_ON
        * State0:Main.RemoteSessionLoggedOn state.
        * 
        * Message Handler: OnSwitchToRemoteConsole 
        * 
        */
       private void RemoteSessionLoggedOn_OnSwitchToRemoteConsole(FsmEvent evt, FsmTransitionResult transitionResult)
       {

          FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

          // The outer catch covers Generic_OnSwitchToRemoteConsole; exceptions from
          // Generic_PostRemoteConsoleConnect are handled by the inner catch and still end in
          // success.
          try
          {
             //  defined in Generic.cs
             Generic_OnSwitchToRemoteConsole(evt, transitionResult);

                //  if SwitchToRemoteConsole succeeds, continue with PostRemoteConsoleConnect
                if (transitionResult.IsSuccess)
                {
                    // The post-connect step runs only when the generic switch succeeded, so a
                    // failed switch never reaches the broker reconnect path below.
                    try
                    {
                        // In Windows 7, the Remote Desktop Services have already started a new logon 
                        //  while the connect is still ongoing.
                        // So we handle this as a combination of ProcessReconnect().
                        Generic_PostRemoteConsoleConnect(this.Username, this.Domain, true /*NoLogon()*/,
                                                        true /*sessions switches*/);
                    }
                    catch (Exception ex)
                    {
                        // Currently, PostRemoteConsoleConnect should not fail, 
                        // as we return a "wait and deny" for the subsequent logon UI process.
                        // Hydra handles this case once the logon UI finally returns a failure value (in main.cpp)
                        ft.Except(ex);

                        // The fallback path rebuilds the session key, protocol, state, user info
                        // and remote console info before NotifyReconnect, because the broker reads
                        // these parameters during that call.
                        SessionParametersSetSessionKey();

                        // Signal client by no login access
                        SessionParametersSetProtocol(Ica.Protocol.DisUntilAutoReconnect);
                        SessionParametersSetSessionState(Ica.Session_State.Connecting);

                        // Set remote user (fail), to be neccessary in NotifyReconnect (BrokerAgent)
                        SessionParametersSetUserInfo();

                        // Set remote console info (fail)
                        SessionParametersSetRemoteConsoleInfo();

                        // The broker is told about a reconnect with protocol DisUntilAutoReconnect
                        // and state Connecting, and the disconnect is triggered right after, so
                        // the broker sees a brief reconnect that is then torn down by the
                        // disconnect event.
                        Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(this.SessionKey, this.SessionId);

                        // Immediately trigger disconnect
                        TriggerRemoteConsoleDisconnect();

                        // Indicate that we NEED TO stay in this state:
                        // otherwise FSM will not execute the State entry functions below, but 
                        // jump right on to the RemoteSessionLoggedOut state (since all destroy... calls above have been executed)
                        transitionResult.SetSuccess();

                    }

                }
            }
            catch (Exception ex)
          {
             ft.Except(ex);

             // still not acquired user token handle => fail
             if (transitionResult.IsSuccess)
             {
                // Failure is set only when the generic handler had already reported success; if it
                // had already failed, that result stands and is not overwritten.
                transitionResult.SetFailure();
             }

          }

          ft.Exit();

       }


        /*
         * 
         * State: REMOTE_SESSION_LOGGED_ON
         * State0:Main.RemoteSessionLoggedOn state.
         * 
         * Message Handler: OnPowerSuspend 
         * 
         */
        private void RemoteSessionLoggedOn_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {

            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Power suspend is accepted without changing anything in the session.
            transitionResult.SetSuccess();

            ft.Exit();

        }

        /*
        * 
        * State: REMOTE_SESSION_LOGGED_ON
        * State0:Main.RemoteSessionLoggedOn state.
        * 
        * Message Handler: OnShutdown 
        * 
        */
        private void RemoteSessionLoggedOn_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {

            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // do nothing
            transitionResult.SetSuccess();

            ft.Exit();

        }


        /*
        * 
        * State: REMOTE_SESSION_LOGGED_ON
        * State0:Main.RemoteSessionLoggedOn state.
        * 
        * Message Handler: OnServiceStop 
        * 
        */
        private void RemoteSessionLoggedOn_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {

            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // do nothing
            transitionResult.SetSuccess();

            ft.Exit();

        }


        /*
         * 
         * State: REMOTE_SESSION_LOGGED_ON
         * State0:Main.RemoteSessionLoggedOn state.
         * 
         * Message Handler: OnLogoffUserCmd 
         * 
         */
        private void RemoteSessionLoggedOn_OnLogoffUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // defined in Generic.cs
            Generic_OnLogoffUserCmd(evt, transitionResult);

            ft.Exit();
        }

        /*
        * 
        * State: REMOTE_SESSION_LOGGED_ON
        * State0:Main.RemoteSessionLoggedOn state.
        * 
        * Message Handler: OnDisconnectUserCmd 
        * 
        */
        private void RemoteSessionLoggedOn_OnDisconnectUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // defined in Generic.cs
            Generic_RemoteSession_OnDisconnectUserCmd(evt, transitionResult);

            ft.Exit();
        }
        #endregion

        #region Transition handlers defined in the REMOTE_SESSION_LOCKED state (AUTO-GENERATED)

       /*
        * 
        * State: REMOTE_SESSION_LOCKED
        * State0:Main.RemoteSessionLocked state.
        * 
        * Message Handler: OnPreLogoff 
        * 
        */
       private void RemoteSessionLocked_OnPreLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
       {

          FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

          // This transition is executed in Windows 7

          // Perform cleanup related to printing
          Singleton<PrintManager>.Instance.NotifyUserLogoff(this.SessionId, this.UserTokenHandle);

          transitionResult.SetSuccess();

          ft.Exit();

       }


       /*
        * 
        * State: REMOTE_SESSION_LOCKED
        * State0:Main.RemoteSessionLocked state.
        * 
        * Message Handler: OnLogoff 
        * 
        */
       private void RemoteSessionLocked_OnLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
       {

          FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

          // LSA sends us this ICA specific logoff event once the logoff process is completed.

          // Mark the session as in Pre-Logoff, i.e. the Shell has been killed, but the client has not yet disconnected
          this.SessionParametersSetSessionInPreLogoff(true);

          // Send pre-logoff notification to the broker agent
          Singleton<BrokerAgentFacade>.Instance.NotifyPreLogoff(this.SessionKey, this.SessionId);

          // If the agent is built with the lazy Broker integration,
          // keep the Session object alive until the Client disconnects
          if (!PorticaService.IsDelayLogoffNotificationEnabled)
          {
             // Update state in broker
             CopyFeatureUsageFlagKeys(this.SessionId, this.SessionKey.ToString());
             Singleton<BrokerAgentFacade>.Instance.NotifyLogoff(this.SessionKey, this.SessionId);
             DeleteFeatureUsageFlagKeys();
          }

          // Perform cleanup related to printing
          Singleton<PrintManager>.Instance.NotifyRemoteSessionLogoff(this.UserSid);

          // Perform cleanup related to state management
          Singleton<StateManager>.Instance.NotifyRemoteSessionLogoff(this.UserSid);

          // Regardless of whether the client disconnected yet or not,
          // destroy user logon relevant information from Portica's internal session information management
          // As of now the client must not use it anymore, however, just in case the client needs it
          // during/after the clients disconnect (former/og Hydra event#38 )
          if (!PorticaService.IsDelayLogoffNotificationEnabled)
          {
             SessionParametersDestroyAllExceptSessionKey();
          }

          // cleanup session key
          if (!PorticaService.IsDelayLogoffNotificationEnabled)
          {
             // finally destroy session key where client is usually interested in
             SessionParametersDestroySessionKey();

             // And destroy the finite state machine for the user session
             Singleton<SessionManager>.Instance.DestroyWinFsm(this.SessionId);
          }

          // Remove user related access rights from infrastructure communication channels
          RemoveUserAccessRightsFromCommunicationChannelUserAgent(this.UserSid);
          RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(this.UserSid);
          RemoveUserAccessRightsFromCommunicationChannelIcaIface(this.UserSid);

          transitionResult.SetSuccess();

          ft.Exit();
       }

       /*
        * 
        * State: REMOTE_SESSION_LOCKED
        * State0:Main.RemoteSessionLocked state.
        * 
        * Message Handler: OnUnlock 
        * 
        */
       private void RemoteSessionLocked_OnUnlock(FsmEvent evt, FsmTransitionResult transitionResult)
       {

          FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

          // Perform additional actions related to printing
          Singleton<PrintManager>.Instance.NotifyUserUnlock(this.SessionId, this.UserTokenHandle);
          // Printing gets two notifications on unlock, one keyed by session id and token and one
          // by user SID, which matches the pairing used at logoff.
          Singleton<PrintManager>.Instance.NotifyRemoteSessionUnlock(this.UserSid);

          // Perform additional actions related to state management
          Singleton<StateManager>.Instance.NotifyRemoteSessionUnlock(this.UserSid);

          transitionResult.SetSuccess();

          ft.Exit();
       }


       /*
        * 
        * State: REMOTE_SESSION_LOCKED
        * State0:Main.RemoteSessionLocked state.
        * 
        * Message Handler: OnRemoteDisconnect 
        * 
        */
       private void RemoteSessionLocked_OnRemoteDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
       {

          FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

          // Alter session for disconnection
          SessionParametersDestroyRemoteSessionInfo();
          SessionParametersSetProtocol(Ica.Protocol.None);
          SessionParametersSetSessionState(Ica.Session_State.Disconnected);
          CopyFeatureUsageFlagKeys(this.SessionId, this.SessionKey.ToString());
          Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(this.SessionKey, this.SessionId);
          DeleteFeatureUsageFlagKeys();

          // Cleanup last information about potentially client-provided reconnect
          CleanupLastIsReconnect();

          // Cleanup last information about licence being checked out
          CleanupLastLicenseResult();

          // Last reset variable
          CleanupLastRemoteSessionValidateConnectionStatus();

          // Last reset variable
          CleanupLastBrokeredUserSid();

          transitionResult.SetSuccess();

          ft.Exit();

       }

       /*
        * 
        * State: REMOTE_SESSION_LOCKED
        * State0:Main.RemoteSessionLocked state.
        * 
        * Message Handler: OnConsoleDisconnect 
        * 
        */
       private void RemoteSessionLocked_OnConsoleDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
       {

          FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

          // Alter session for disconnection
          SessionParametersDestroyRemoteSessionInfo();
          SessionParametersSetProtocol(Ica.Protocol.None);
          SessionParametersSetSessionState(Ica.Session_State.Disconnected);
          CopyFeatureUsageFlagKeys(this.SessionId, this.SessionKey.ToString());
          Singleton<BrokerAgentFacade>.Instance.NotifyDisconnect(this.SessionKey, this.SessionId);
          DeleteFeatureUsageFlagKeys();

          // Cleanup last information about potentially client-provided reconnect
          CleanupLastIsReconnect();

          // Cleanup last information about licence being checked out
          CleanupLastLicenseResult();

          // Last reset variable
          CleanupLastRemoteSessionValidateConnectionStatus();

          // Last reset variable
          CleanupLastBrokeredUserSid();

          transitionResult.SetSuccess();

          ft.Exit();
       }


       /*
        * 
        * State: REMOTE_SESSION_LOCKED
        * State0:Main.RemoteSessionLocked state.
        * 
        * Message Handler: OnSwitchToRemoteConsole 
        * 
        */
       private void RemoteSessionLocked_OnSwitchToRemoteConsole(FsmEvent evt, FsmTransitionResult transitionResult)
       {

          FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());


          try
          {
             //  defined in Generic.cs
             Generic_OnSwitchToRemoteConsole(evt, transitionResult);

                //  if SwitchToRemoteConsole succeeds, continue with PostRemoteConsoleConnect
                if (transitionResult.IsSuccess)
                {
                    try
                    {
                        // In Windows 7, the Remote Desktop Services have already started a new logon 
                        //  while the connect is still ongoing.
                        // So we handle this as a combination of ProcessReconnect().
                        Generic_PostRemoteConsoleConnect(this.Username, this.Domain, true /*NoLogon()*/,
                                                        true /*sessions switches*/);
                    }
                    catch (Exception ex)
                    {
                        // Currently, PostRemoteConsoleConnect should not fail, 
                        // as we return a "wait and deny" for the subsequent logon UI process.
                        // Hydra handles this case once the logon UI finally returns a failure value (in main.cpp)
                        ft.Except(ex);

                        SessionParametersSetSessionKey();

                        // Signal client by no login access
                        SessionParametersSetProtocol(Ica.Protocol.DisUntilAutoReconnect);
                        SessionParametersSetSessionState(Ica.Session_State.Connecting);
                        // Set remote user (fail), to be neccessary in NotifyReconnect (BrokerAgent)
                        SessionParametersSetUserInfo();

                        // Set remote console info (fail)
                        SessionParametersSetRemoteConsoleInfo();

                        Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(this.SessionKey, this.SessionId);

                        // Immediately trigger disconnect
                        TriggerRemoteConsoleDisconnect();

                        // Indicate that we NEED TO stay in this state:
                        // otherwise FSM will not execute the State entry functions below, but 
                        // jump right on to the RemoteSessionLoggedOut state (since all destroy... calls above have been executed)
                        transitionResult.SetSuccess();

                    }

                }
            }
            catch (Exception ex)
          {
             ft.Except(ex);

             // still not acquired user token handle => fail
             if (transitionResult.IsSuccess)
             {
                transitionResult.SetFailure();
             }

          }

          ft.Exit();

       }

        /*
        * 
        * State: REMOTE_SESSION_LOCKED
        * State0:Main.RemoteSessionLocked state.
        * 
        * Message Handler: OnSwitchToRemoteConsoleFusNotice 
        * 
        */


        private void RemoteSessionLocked_OnSwitchToRemoteConsoleFusNotice(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            FsmEventSwitchToRemoteConsoleFusNotice evtSwitchToRemoteConsoleFusNotice = evt as FsmEventSwitchToRemoteConsoleFusNotice;
            ft.Log(FunctionTraceLevel.Flow,"UserSid: {0}", evtSwitchToRemoteConsoleFusNotice.UserSid);

            transitionResult.SetSuccess();

            ft.Exit();
        }

        /*
         * 
         * State: REMOTE_SESSION_LOCKED
         * State0:Main.RemoteSessionLocked state.
         * 
         * Message Handler: OnPowerSuspend 
         * 
         */
        private void RemoteSessionLocked_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {

            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            ft.Exit();

        }

        /*
        * 
        * State: REMOTE_SESSION_LOCKED
        * State0:Main.RemoteSessionLocked state.
        * 
        * Message Handler: OnShutdown 
        * 
        */
        private void RemoteSessionLocked_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {

            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // do nothing
            transitionResult.SetSuccess();

            ft.Exit();

        }


        /*
        * 
        * State: REMOTE_SESSION_LOCKED
        * State0:Main.RemoteSessionLocked state.
        * 
        * Message Handler: OnServiceStop 
        * 
        */
        private void RemoteSessionLocked_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {

            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // do nothing
            transitionResult.SetSuccess();

            ft.Exit();

        }

        /*
         * 
         * State: REMOTE_SESSION_LOCKED
         * State0:Main.RemoteSessionLocked state.
         * 
         * Message Handler: OnLogoffUserCmd 
         * 
         */
        private void RemoteSessionLocked_OnLogoffUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // defined in Generic.cs
            Generic_OnLogoffUserCmd(evt, transitionResult);

            ft.Exit();
        }

        /*
        * 
        * State: REMOTE_SESSION_LOCKED
        * State0:Main.RemoteSessionLocked state.
        * 
        * Message Handler: OnDisconnectUserCmd 
        * 
        */
        private void RemoteSessionLocked_OnDisconnectUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // defined in Generic.cs
            Generic_RemoteSession_OnDisconnectUserCmd(evt, transitionResult);

            ft.Exit();
        }
        #endregion

        #region Transition handlers defined in the RemoteSessionDisconnected state (AUTO-GENERATED)

        /*
        * 
        * State: REMOTE_SESSION_DISCONNECTED
        * State0:RemoteSessionDisconnected state.
        * 
        * Message Handler: OnPreLogoff 
        * 
        */
        private void RemoteSessionDisconnected_OnPreLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {

            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // This transition is executed while the user logoff process is ongoing
            // XP executes the pre-logoff IPI sequence of events at this point.
            // Win7 executes it during the logoff transition below.

            // Perform cleanup related to printing
            Singleton<PrintManager>.Instance.NotifyUserLogoff(this.SessionId, this.UserTokenHandle);

            transitionResult.SetSuccess();

            ft.Exit();

        }


        /*
         * 
         * State: REMOTE_SESSION_DISCONNECTED
         * State0:RemoteSessionDisconnected state.
         * 
         * Message Handler: OnLogoff 
         * 
         */
        private void RemoteSessionDisconnected_OnLogoff(FsmEvent evt, FsmTransitionResult transitionResult)
        {

            // In the disconnected state, cleanup always runs in full, whatever the delayed logoff
            // notification setting, because no client remains whose disconnect could be waited
            // for.
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Mark the session as in Pre-Logoff, i.e. the Shell has been killed, but the client has not yet disconnected
            this.SessionParametersSetSessionInPreLogoff(true);

            // Send pre-logoff notification to the broker agent
            Singleton<BrokerAgentFacade>.Instance.NotifyPreLogoff(this.SessionKey, this.SessionId);

            // Update state in broker
            CopyFeatureUsageFlagKeys(this.SessionId, this.SessionKey.ToString());
            Singleton<BrokerAgentFacade>.Instance.NotifyLogoff(this.SessionKey, this.SessionId);
            // Unlike the logged-on and locked handlers, this path does not notify StateManager of
            // the logoff.
            DeleteFeatureUsageFlagKeys();

            // Perform cleanup related to printing
            Singleton<PrintManager>.Instance.NotifyRemoteSessionLogoff(this.UserSid);

            // Regardless of whether the client disconnected yet or not,
            // destroy user logon relevant information from Portica's internal session information management
            // As of now the client must not use it anymore, however, just in case the client needs it
            // during/after the clients disconnect (former/og Hydra event#38 )
            SessionParametersDestroyAllExceptSessionKey();

            // finally destroy session key where client is usually interested in
            SessionParametersDestroySessionKey();

            // And destroy the finite state machine for the user session
            Singleton<SessionManager>.Instance.DestroyWinFsm(this.SessionId);


            // Remove user related access rights from infrastructure communication channels
            RemoveUserAccessRightsFromCommunicationChannelUserAgent(this.UserSid);
            RemoveUserAccessRightsFromCommunicationChannelFusChoiceDialog(this.UserSid);
            RemoveUserAccessRightsFromCommunicationChannelIcaIface(this.UserSid);

            transitionResult.SetSuccess();

            ft.Exit();

        }

        /*
        * 
        * State: REMOTE_SESSION_DISCONNECTED
        * State0:RemoteSessionDisconnected state.
        * 
        * Message Handler: OnRemoteConnect 
        * 
        */
        private void RemoteSessionDisconnected_OnRemoteConnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {

            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            try
            {
                // The last argument is passed as true here, while the local console path below
                // passes false to Generic_PostConsoleConnect.
                Generic_PostRemoteSessionConnect(this.Username, this.Domain, true);
            }
            catch (Exception ex)
            {
                ft.Except(ex);

                // A failed post-connect disconnects the session again, yet the transition is still
                // reported as a success, so the state machine moves on and the triggered
                // disconnect event brings it back.
                TriggerRemoteSessionDisconnect(false);
            }
            transitionResult.SetSuccess();

            ft.Exit();
        }



        /*
        * 
        * State: REMOTE_SESSION_DISCONNECTED
        * State0:RemoteSessionDisconnected state.
        * 
        * Message Handler: OnConsoleConnect 
        * 
        */
        private void RemoteSessionDisconnected_OnConsoleConnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {

            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // The state manager reports an RDP client for a console connect when a remote session
            // is actually involved, so that case is treated as a remote connect instead of a local
            // one.
            if( Singleton<SessionManager>.Instance.RetrieveClientProtocolType(this.SessionId) != WTS_CLIENTPROTOCOLTYPE.Rdp)
            { 
				// We reconnect to a local session
				try
				{
					// If this call fails, the exception is swallowed so the protocol is still set
					// to Local and the broker still gets a reconnect.
					Generic_PostConsoleConnect(this.Username, this.Domain, false);

				}
				catch (Exception ex)
				{
					ft.Except(ex);

					// ignore exception, since we need to signal correct protocol still
				}

				// The protocol and state are set before NotifyReconnect, so the broker reads Local
				// and Connecting.
				SessionParametersSetProtocol(Ica.Protocol.Local);
				SessionParametersSetSessionState(Ica.Session_State.Connecting);

				Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(this.SessionKey, this.SessionId);

				transitionResult.SetSuccess();
			}
			else
			{
			    try
			    {
			        Generic_PostRemoteSessionConnect(this.Username, this.Domain, true);
                }
			    catch (Exception ex)
			    {
			        ft.Except(ex);

			        TriggerRemoteSessionDisconnect(false);
			    }

				// The RDP branch takes the transition's second target, RemoteSessionLoggedOn, as a
				// remote connect does.
				transitionResult.SetFailureGoingToErrorState();
			}

            ft.Exit();
        }





        /*
        * 
        * State: REMOTE_SESSION_DISCONNECTED
        * State0:RemoteSessionDisconnected state.
        * 
        * Message Handler: OnSwitchToRemoteConsole 
        * 
        */
        private void RemoteSessionDisconnected_OnSwitchToRemoteConsole(FsmEvent evt, FsmTransitionResult transitionResult)
        {

            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
           
            try
            {
                //  defined in Generic.cs
                Generic_OnSwitchToRemoteConsole(evt, transitionResult);
  
                //  if SwitchToRemoteConsole succeeds, continue with PostRemoteConsoleConnect
                if(transitionResult.IsSuccess)
                {
                    try
                    {
                        // In Windows 7, the Remote Desktop Services have already started a new logon 
                        //  while the connect is still ongoing.
                        // So we handle this as a combination of ProcessReconnect().
                        Generic_PostRemoteConsoleConnect(this.Username, this.Domain, true /*NoLogon()*/,
                                                        true /*sessions switches*/);
                    }
                    catch (Exception ex)
                    {
                        // Currently, PostRemoteConsoleConnect should not fail, 
                        // as we return a "wait and deny" for the subsequent logon UI process.
                        // Hydra handles this case once the logon UI finally returns a failure value (in main.cpp)
                        ft.Except(ex);

                        SessionParametersSetSessionKey();

                        // Signal client by no login access
                        SessionParametersSetProtocol(Ica.Protocol.DisUntilAutoReconnect);
                        SessionParametersSetSessionState(Ica.Session_State.Connecting);
                        // Set remote user (fail), to be neccessary in NotifyReconnect (BrokerAgent)
                        SessionParametersSetUserInfo();

                        // Set remote console info (fail)
                        SessionParametersSetRemoteConsoleInfo();

                        Singleton<BrokerAgentFacade>.Instance.NotifyReconnect(this.SessionKey, this.SessionId);

                        // Immediately trigger disconnect
                        TriggerRemoteConsoleDisconnect();

                        // Indicate that we NEED TO stay in this state:
                        // otherwise FSM will not execute the State entry functions below, but 
                        // jump right on to the RemoteSessionLoggedOut state (since all destroy... calls above have been executed)
                        transitionResult.SetSuccess();

                    }

                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);

                // still not acquired user token handle => fail
                if (transitionResult.IsSuccess)
                {
                    transitionResult.SetFailure();
                }

            }

            ft.Exit();
        }

        /*
         * 
         * State: REMOTE_SESSION_DISCONNECTED
         * State0:RemoteSessionDisconnected state.
         * 
         * Message Handler: OnPowerSuspend 
         * 
         */
        private void RemoteSessionDisconnected_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {

            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            ft.Exit();

        }

        /*
        * 
        * State: REMOTE_SESSION_DISCONNECTED
        * State0:RemoteSessionDisconnected state.
        * 
        * Message Handler: OnShutdown 
        * 
        */
        private void RemoteSessionDisconnected_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {

            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // do nothing
            transitionResult.SetSuccess();

            ft.Exit();

        }


        /*
        * 
        * State: REMOTE_SESSION_DISCONNECTED
        * State0:RemoteSessionDisconnected state.
        * 
        * Message Handler: OnServiceStop 
        * 
        */
        private void RemoteSessionDisconnected_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {

            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // do nothing
            transitionResult.SetSuccess();

            ft.Exit();

        }


        /*
         * 
         * State: REMOTE_SESSION_DISCONNECTED
         * State0:RemoteSessionDisconnected state.
         * 
         * Message Handler: OnLogoffUserCmd 
         * 
         */
        private void RemoteSessionDisconnected_OnLogoffUserCmd(FsmEvent evt, FsmTransitionResult transitionResult)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // defined in Generic.cs
            Generic_OnLogoffUserCmd(evt, transitionResult);

            ft.Exit();
        }
        #endregion



        #region Transition handlers defined in the REMOTE_SESSION_LOGGING_OFF state (AUTO-GENERATED)

        /*
        * 
        * State: REMOTE_SESSION_LOGGING_OFF
        * State0:RemoteSessionLoggingOff state.
        * 
        * Message Handler: OnRemoteDisconnect 
        * 
        */
        private void RemoteSessionLoggingOff_OnRemoteDisconnect(FsmEvent evt, FsmTransitionResult transitionResult)
        {

            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Update state in broker
            CopyFeatureUsageFlagKeys(this.SessionId, this.SessionKey.ToString());
            // Reaching a disconnect while logging off completes the logoff: the broker gets
            // NotifyLogoff and the session and its state machine are destroyed.
            Singleton<BrokerAgentFacade>.Instance.NotifyLogoff(this.SessionKey, this.SessionId);
            DeleteFeatureUsageFlagKeys();

            // Regardless of whether the client disconnected yet or not,
            // destroy user logon relevant information from Portica's internal session information management
            // As of now the client must not use it anymore, however, just in case the client needs it
            // during/after the clients disconnect (former/og Hydra event#38 )
            SessionParametersDestroyAllExceptSessionKey();

            // finally destroy session key where client is usually interested in
            SessionParametersDestroySessionKey();

            // And destroy the finite state machine for the user session
            Singleton<SessionManager>.Instance.DestroyWinFsm(this.SessionId);

            // No NotifyDisconnect is sent here; the broker is told about the logoff only.
            transitionResult.SetSuccess();

            ft.Exit();

        }

        /*
        * 
        * State: REMOTE_SESSION_LOGGING_OFF
        * State0:RemoteSessionLoggingOff state.
        * 
        * Message Handler: OnPowerSuspend 
        * 
        */
        private void RemoteSessionLoggingOff_OnPowerSuspend(FsmEvent evt, FsmTransitionResult transitionResult)
        {

            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            transitionResult.SetSuccess();

            ft.Exit();

        }

        /*
        * 
        * State: REMOTE_SESSION_LOGGING_OFF
        * State0:RemoteSessionLoggingOff state.
        * 
        * Message Handler: OnShutdown 
        * 
        */
        private void RemoteSessionLoggingOff_OnShutdown(FsmEvent evt, FsmTransitionResult transitionResult)
        {

            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // do nothing
            transitionResult.SetSuccess();

            ft.Exit();

        }


        /*
        * 
        * State: REMOTE_SESSION_LOGGING_OFF
        * State0:RemoteSessionLoggingOff state.
        * 
        * Message Handler: OnServiceStop 
        * 
        */
        private void RemoteSessionLoggingOff_OnServiceStop(FsmEvent evt, FsmTransitionResult transitionResult)
        {

            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // do nothing
            transitionResult.SetSuccess();

            ft.Exit();

        }

        #endregion


        #region Transition handlers defined in the RemoteConsoleLoggedOut (AUTO-GENERATED)

        /*
        * 
        * State: REMOTE_CONSOLE_LOGGED_OUT
        * State0:RemoteConsoleLoggedOut state.
        * 
        * Message Handler: OnLogonUIKbLayoutRegistered 
        * 
        */
        private void RemoteConsoleLoggedOut_OnLogonUIKbLayoutRegistered(FsmEvent evt, FsmTransitionResult transitionResult)
        {

            // The keyboard layout registration is handled the same way in the logged-out and
            // reconnect-locked remote console states.
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // defined in Generic.cs
            Generic_OnLogonUIKbLayoutRegistered(evt, transitionResult);

            ft.Exit();

        }


        #endregion


        #region Transition handlers defined in the RemoteConsoleReconnectLocked (AUTO-GENERATED)

        /*
        * 
        * State: REMOTE_CONSOLE_RECONNECT_LOCKED
        * State0:RemoteConsoleReconnectLocked state.
        * 
        * Message Handler: OnLogonUIKbLayoutRegistered 
        * 
        */
        private void RemoteConsoleReconnectLocked_OnLogonUIKbLayoutRegistered(FsmEvent evt, FsmTransitionResult transitionResult)
        {

            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // defined in Generic.cs
            Generic_OnLogonUIKbLayoutRegistered(evt, transitionResult);

            ft.Exit();

        }


        #endregion

    }


}
