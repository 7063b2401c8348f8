/*
 * Handles policy setup and teardown for one remote session in a session state machine. It
 * evaluates user group policy through a native extension library loaded at run time, unbinds the
 * virtual channels that policy turns off, signals a named global event, publishes session state to
 * WMI, and switches the display to the remote console with retries. CleanupSession is the central
 * teardown path: it decides on ACR transient listening from the caps flags and the broken reason,
 * stops listeners or the stack, locks the workstation, returns the display to local, resets shared
 * HotCache flags and per-session fields, and then signals completion. Shared state lives in
 * singletons such as StackManager, HotCache, SessionManager and the locked IcaSession container,
 * and in _last* fields. The Cleanup* helpers reset those fields, and the Transfer* helpers copy
 * them from another instance of this class. Every IcaSession access here goes through a LockedItem
 * using scope.
 */
using System;
using System.Reflection;
using Obrotro.GroupPolicy;
using Obrotro.GroupPolicy.Accessors;
using Obrotro.GroupPolicy.GpfxObjects;
using Obrotro.ICA;
using Obrotro.Portica.Base;
using Obrotro.Portica.EventLog;
using Obrotro.Portica.ICA;
using static Obrotro.Portica.ICA.Ioctl;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Reflection.Emit;
using System.Security.Principal;
using System.Threading;
using Obrotro.Diagnostics.Wmi;

// disable compiler warning between obsolete statement and internal use
#pragma warning disable 612

namespace Obrotro.Portica
{
    // ReSharper disable once InconsistentNaming
    internal abstract partial class WinBaseFsm : FsmActiveFsm, IDisposable
    {
        /// <summary>
        /// Calculates RSOP during pica pre-initialization
        /// </summary>
        /// <param name="userTokenHandle">token handle obtained during pica initialization</param>
        public void EvaluateResultantSetOfPolicyForUser(IntPtr userTokenHandle, string TransactionId)
        {
            // Tracing starts first so the outer catch can log any failure, including the argument
            // check. trace.Exit is reached only when no exception escapes, because the catch
            // rethrows.
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // hLib is declared outside the try so the finally block can release the library on
            // every path: success, a non-zero native result, or an exception after LoadLibrary.
            IntPtr hLib = IntPtr.Zero;
            try
            {
                if (userTokenHandle == IntPtr.Zero)
                    throw new ArgumentException("userTokenHandle is IntPtr.Zero");

                // The same accessors object is written through PolicyWriter and then read for
                // FullArmorFarm, so the branch below depends on what the accessors return after
                // the write.
                var accessors = new PicaSessionParametersAccessors(LockSetting.Exclusive, CacheSetting.NoCache);
                try
                {
                    // FullArmorFarm is written as true before it is read. An exception from the
                    // write is only logged, and the read below still decides the branch.
                    bool bFullArmorFarm = true;
                    PolicyWriter.SetSetting(accessors, "FullArmorFarm", bFullArmorFarm);
                }
                catch (Exception ex)
                {
                    trace.Except(ex);
                }

                if (accessors.FullArmorFarm)
                {
                    trace.Log(FunctionTraceLevel.Info, "In a FullArmor farm => evaluate Resultant Set of Policy (RSOP) for user");

                    // The DLL path must be a REG_SZ value. A missing key, a missing value or any
                    // other kind (REG_EXPAND_SZ, for example) throws, which the outer catch logs
                    // and rethrows before anything is loaded.
                    string cseClientDllName = "";
                    using (RegistryKey rkGroupPolicy = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Obrotro\\GroupPolicy"))
                    {
                        if (rkGroupPolicy != null)
                        {
                            object cseClientDllNameObj = rkGroupPolicy.GetValue("CseClientDllName");
                            if (cseClientDllNameObj != null && rkGroupPolicy.GetValueKind("CseClientDllName") == RegistryValueKind.String)
                            {
                                cseClientDllName = (string)cseClientDllNameObj;
                            }
                            else
                            {
                                throw new ApplicationException("Failed to read registry value 'HKLM\\SOFTWARE\\Obrotro\\GroupPolicy\\CseClientDllName'");
                            }
                        }
                        else
                        {
                            throw new ApplicationException("Failed to open registry key 'HKLM\\SOFTWARE\\Obrotro\\GroupPolicy'");
                        }
                    }
                    trace.Log(FunctionTraceLevel.Info, "Client-Side Extension DLL path: {0}", cseClientDllName);

                    // Dynamically load and invoke unmanaged Client-Side Extension DLL method APIs exposed by back compat native wrapper library
                    hLib = Kernel32.LoadLibrary(cseClientDllName);
                    // The last Win32 error is read right after the failing call and only goes to
                    // the log; the exception message names the DLL path instead.
                    if (hLib == IntPtr.Zero)
                    {
                        int lastError = Marshal.GetLastWin32Error();
                        trace.Log(FunctionTraceLevel.Error, "LoadLibrary failed with last error: {0}", lastError);
                        throw new ApplicationException("Failed to dynamically load Client-Side Extension DLL: " + cseClientDllName);
                    }
                    // EvaluatePolicies is resolved by export name. If it is absent, the exception
                    // still passes through finally, which frees hLib.
                    IntPtr procAddrEvaluatePolicies = Kernel32.GetProcAddress(hLib, "EvaluatePolicies");
                    if (procAddrEvaluatePolicies == IntPtr.Zero)
                    {
                        int lastError = Marshal.GetLastWin32Error();
                        trace.Log(FunctionTraceLevel.Error, "GetProcAddress failed with last error: {0}", lastError);
                        throw new ApplicationException("Failed to retrieve native EvaluatePolicies procedure from Client-Side Extension DLL");
                    }

                    // PicaSvc should not pass the curly braces to CSE so remove curly braces from start and end
                    TransactionId = TransactionId.Replace("{", "");
                    // Braces are removed wherever they occur, not only at the ends; "{a1-b2}"
                    // becomes "a1-b2". A null TransactionId makes the first Replace throw, which
                    // the outer catch logs and rethrows.
                    TransactionId = TransactionId.Replace("}", "");
                    trace.Log(FunctionTraceLevel.Info, "Passing SessionId: {0}, TransactionId: {1} to EvaluatePolicies", this.SessionId, TransactionId);
                    // The delegate wraps a pointer into hLib. It is usable only while the library
                    // stays loaded, and the finally block of this method frees it.
                    EvaluatePoliciesDelegate evaluatePolicies = (EvaluatePoliciesDelegate)Marshal.GetDelegateForFunctionPointer(procAddrEvaluatePolicies, typeof(EvaluatePoliciesDelegate));
                    // The start event fires before the native call. The matching completion event
                    // below fires only if nothing throws in between, so an enforced failure leaves
                    // a start without a completion.
                    CDE.IcaStressEvent.Cde_CalculateRSOP((uint)SessionId);
                    // Arguments are 0, the user token, this FSM's SessionId and the brace-free
                    // transaction id. A return of 0 is success, and any other value is treated as
                    // an error code.
                    int retVal = evaluatePolicies.Invoke(0, userTokenHandle, this.SessionId, TransactionId);
                    if (retVal != 0)
                    {
                        trace.Log(FunctionTraceLevel.Error, "Call to native EvaluatePolicies failed with error: {0}", retVal);

                        // The policy-error event is written for every non-zero result, whether or
                        // not the enforcement setting below turns it into a disconnect.
                        ObrotroProvider.EventWriteEventDisconnectOnPolicyError(retVal);

                        // Obtain registry value HKLM\SOFTWARE\Obrotro\Ica\GroupPolicy\EnforceUserPolicyEvaluationSuccess (REG_DWORD)
                        // Default Value (if registry value not present): 0x1 (0 : false) (1 : true)
                        int nDisconnectOnCseProcessingError = 1;
                        // The enforcement flag starts at 1 and is replaced only by a REG_DWORD
                        // value; a missing key, a missing value or another value kind keeps 1.
                        // Only exactly 1 enforces: a DWORD of 0 or 2 lets the method continue as
                        // though evaluation had succeeded.
                        using (var rkGroupPolicy = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Obrotro\\Ica\\GroupPolicy"))
                        {
                            if (rkGroupPolicy != null)
                            {
                                object disconnectOnCseProcessingErrorObj = rkGroupPolicy.GetValue("EnforceUserPolicyEvaluationSuccess");
                                if (disconnectOnCseProcessingErrorObj != null && rkGroupPolicy.GetValueKind("EnforceUserPolicyEvaluationSuccess") == RegistryValueKind.DWord)
                                {
                                    nDisconnectOnCseProcessingError = (int)disconnectOnCseProcessingErrorObj;
                                }
                            }
                        }

                        // When enforced, the user sees the cancel dialog first. The exception then
                        // goes through the outer catch and is rethrown, which skips the completion
                        // event.
                        if (nDisconnectOnCseProcessingError == 1)
                        {
                            // Display Modal Dialog Cancel Message
                            DisplayCancelReasonModalDialogToUser(ModalDialogTopic.RsopCalculationFailed, DisplayCancelReasonModalDialogTimeout);
                            throw new ApplicationException("Call to native EvaluatePolicies failed with error: " + retVal);
                        }
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Info, "Call to native EvaluatePolicies succeeded");
                    }
                    CDE.IcaStressEvent.Cde_CalculateRSOPComplete((uint)SessionId);
                }
                else
                {
                    trace.Log(FunctionTraceLevel.Info, "Not in a FullArmor farm => DO NOT evaluate Resultant Set of Policy (RSOP) for user");
                }
            }
            catch (Exception ex)
            {
                trace.Except(ex);
                throw;
            }
            finally
            {
                // A zero hLib means nothing was loaded, so nothing is freed; otherwise the library
                // is released even when enforcement throws.
                if (hLib != IntPtr.Zero)
                {
                    // Ignore function return value
                    // Hook coverity MISRAC#2012-RULE_17_7-A CID 11415
                    Kernel32.FreeLibrary(hLib);
                }
            }
            trace.Exit();
        }

        /// <summary>
        /// Unbinds one virtual channel by name. The name goes into a VCNAME struct, which is copied
        /// into an unmanaged buffer and sent to the stack with the unbind IOCTL and no output
        /// buffer. Returns false when DeviceIoControl fails, after logging the last Win32 error in
        /// hexadecimal. The using block disposes the buffer on both paths.
        /// </summary>
        protected bool UnbindVC(string VirtualChannelName, IcaClientStack stack)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // send IOCTL to stack to unbind VC
            var vcn = new VCNAME();
            vcn.VcName = VirtualChannelName;

            using (UnmanagedBuffer bufIn = UnmanagedBuffer.AllocCopy(vcn, MethodBase.GetCurrentMethod()))
            {
                if (!stack.DeviceIoControl(IOCTL.ICA_UNBIND_VIRTUAL_CHANNEL, bufIn, null))
                {
                    trace.Log(FunctionTraceLevel.Error, "Failed to send IOCTL_ICA_UNBIND_VIRTUAL_CHANNEL. Status:{0:x}", Marshal.GetLastWin32Error());
                    trace.Exit();
                    return false;
                }
            }
            trace.Exit();
            return true;
        }

        /// <summary>
        /// Checks each redirection policy for the session and unbinds the matching channels when
        /// the policy is off. Failures accumulate rather than short-circuit: one failed unbind sets
        /// the result to false, but the remaining channels are still tried.
        /// </summary>
        public bool UnbindUnusedVirtualChannels(IcaClientStack stack, uint sessionID)
        {
            var retVal = true;

            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                // The session id is cast to int unchecked, so a value above int.MaxValue becomes
                // negative instead of throwing. Each accessor then reads policy for that int.
                var virtualChannelAccessors = new VirtualChannelAccessors(unchecked((int)sessionID));
                var graphicsAccessors = new GraphicsAccessors(unchecked((int)sessionID));
                var multiMediaAccessors = new MultiMediaAccessors(unchecked((int)sessionID));

                if (!virtualChannelAccessors.AllowDriveRedir)
                {
                    trace.Log(FunctionTraceLevel.Info, "Unbinding CDM VC");
                    // Each channel literal is seven characters long, trailing spaces included, and
                    // UnbindVC puts it into VCNAME unchanged.
                    if (!UnbindVC("CTXCDM ", stack))
                    {
                        trace.Log(FunctionTraceLevel.Error, "Unbind CDM VC failed");
                        retVal = false;
                    }
                }

                if (!virtualChannelAccessors.AllowClipboardRedir)
                {
                    trace.Log(FunctionTraceLevel.Info, "Unbinding Clipboard VC");
                    if (!UnbindVC("CTXCLIP", stack))
                    {
                        trace.Log(FunctionTraceLevel.Error, "Unbind Clipboard VC failed");
                        retVal = false;
                    }
                }

                if (!virtualChannelAccessors.AllowPrinterRedir)
                {
                    trace.Log(FunctionTraceLevel.Info, "Unbinding Printing VC");
                    if (!UnbindVC("CTXCPM ", stack))
                    {
                        trace.Log(FunctionTraceLevel.Error, "Unbind Printing VC failed");
                        retVal = false;
                    }

                }

                if (!virtualChannelAccessors.AllowAudioRedirection)
                {
                    trace.Log(FunctionTraceLevel.Info, "Unbinding Audio VC");
                    if (!UnbindVC("CTXCAM ", stack))
                    {
                        trace.Log(FunctionTraceLevel.Error, "Unbind Audio VC failed");
                        retVal = false;
                    }
                }

                if (!virtualChannelAccessors.AllowLptPortRedirection)
                {
                    trace.Log(FunctionTraceLevel.Info, "Unbinding LPT VC");
                    // Turning off LPT redirection unbinds two channels, and a failure on the first
                    // does not stop the attempt on the second. The COM port block below works the
                    // same way.
                    if (!UnbindVC("CTXLPT1", stack))
                    {
                        trace.Log(FunctionTraceLevel.Error, "Unbind LPT1 VC failed");
                        retVal = false;
                    }
                    if (!UnbindVC("CTXLPT2", stack))
                    {
                        trace.Log(FunctionTraceLevel.Error, "Unbind LPT2 VC failed");
                        retVal = false;
                    }
                }

                if (!virtualChannelAccessors.AllowComPortRedirection)
                {
                    trace.Log(FunctionTraceLevel.Info, "Unbinding COM VC");
                    if (!UnbindVC("CTXCOM1", stack))
                    {
                        trace.Log(FunctionTraceLevel.Error, "Unbind COM1 VC failed");
                        retVal = false;
                    }
                    if (!UnbindVC("CTXCOM2", stack))
                    {
                        trace.Log(FunctionTraceLevel.Error, "Unbind COM2 VC failed");
                        retVal = false;
                    }
                }

                // TWAIN and multimedia come from separate accessor groups but follow the same
                // unbind-and-record pattern.
                if (!graphicsAccessors.TWAINRedirectionEnable)
                {
                    trace.Log(FunctionTraceLevel.Info, "Unbinding TWAIN VC");
                    if (!UnbindVC("CTXTWN ", stack))
                    {
                        trace.Log(FunctionTraceLevel.Error, "Unbind TWAIN VC failed");
                        retVal = false;
                    }
                }

                if (!multiMediaAccessors.EnableRAVE)
                {
                    trace.Log(FunctionTraceLevel.Info, "Unbinding RAVE/MultiMedia VC");
                    if (!UnbindVC("CTXMM  ", stack))
                    {
                        trace.Log(FunctionTraceLevel.Error, "Unbind RAVE/Multimedia VC failed");
                        retVal = false;
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is logged but not rethrown. The returned value then reflects only
                // the unbinds attempted before it, so it can be true even though later channels
                // were never checked.
                trace.Log(FunctionTraceLevel.Error, "Could not unbind VC after policy enforcement. Encountered exception: {0}", e.Message);
            }

            trace.Exit();
            return retVal;


        }

        /// <summary>
        /// Notify the USB Service (CtxUsbSvc.exe) that the Policies have been enforced
        /// Set the Global\\CTX_USB_SVC_POLICIES_READY event to release USB Service thread waiting for Policy Evaluation to complete
        /// </summary>
        public void NotifyUsbServicePoliciesReady()
        {
            // Opens the named event in the Global namespace so a process in another session can
            // wait on it; Modify rights are enough to call Set. If the event does not exist,
            // OpenExisting throws and the exception is only traced, so the caller sees no error.
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                using (EventWaitHandle handle = EventWaitHandle.OpenExisting("Global\\CTX_USB_SVC_POLICIES_READY", EventWaitHandleRights.Modify))
                {
                    // Set releases whatever is waiting on the event. A false return is logged, and
                    // no retry follows.
                    if (!handle.Set())
                    {
                        trace.Log(FunctionTraceLevel.Error, "Failed to set Global\\CTX_USB_SVC_POLICIES_READY event");
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Info, "Succeeded to set Global\\CTX_USB_SVC_POLICIES_READY event");
                    }
                }
            }
            catch (Exception e)
            {
                trace.Except(e);
            }
            trace.Exit();
        }

        /// <summary>
        /// Copies this FSM's session fields into the WMI metric keyed by the session id string,
        /// then fires a Modify event. Any exception is traced and logged with its message, not
        /// rethrown.
        /// </summary>
        public void UpdateWMI()
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                Obrotro_ICAService_Session targetMetric = Singleton<WmiMetricRepository>.Instance.GetMetric<Obrotro_ICAService_Session>(SessionId.ToString());
                targetMetric.SessionId = SessionId;
                targetMetric.StateName = CurrentStateName;
                targetMetric.State = CurrentStateEnumIndex;
                targetMetric.UserName = Username;
                targetMetric.DomainName = Domain;
                targetMetric.SessionKey = SessionKey.ToString();

                // The metric is stored before the event fires, so a listener reacting to Modify
                // reads the values just written.
                Singleton<WmiMetricRepository>.Instance.UpdateMetric(targetMetric);
                Singleton<SessionManager>.Instance.FireWmiEvent(SessionId, ICAServiceUpdateType.Modify);
            }
            catch (Exception ex)
            {
                trace.Except(ex);
                trace.Log(FunctionTraceLevel.Error, "UpdateWMI failed with generic exception {0}", ex.Message);
            }
            trace.Exit();
        }

        /// <summary>
        /// Reads the client id under the IcaSession lock, then asks DisplayManager to connect to
        /// the remote display, retrying up to displayChangeMaxAttempt times with a sleep after each
        /// failure. On any failure, including an exception, the finally block tears the session
        /// down through CleanupSession.
        /// </summary>
        protected bool SwitchToRemoteConsoleDisplay(int displayChangeMaxAttempt, int displayChangeWaitMilliseconds)
        {
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool success = false;

            trace.Log("Aquiring IcaSession lock");
            try
            {
                // Only GetClientId runs inside the lock scope. The retry loop and its sleeps run
                // after the lock is released.
                ICA_CLIENT_ID clientId;
                using (LockedItem<IcaSession> icaSessionLock = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    trace.Log("IcaSession lock Aquired => calling GetClientId");
                    clientId = icaSessionLock.Item.GetClientId();
                }

                int iDisplayChangeAttempt = 0;
                while (!success)
                {
                    trace.Log("Attempting Thinwire Switch...");
                    if (DisplayManager.ConnectToRemote(clientId))
                    {
                        trace.Log("Set Thinwire for Switch ICA succeeded.");
                        success = true;
                        break;
                    }
                    else
                    {
                        // The counter is incremented before the compare. With
                        // displayChangeMaxAttempt = 3 and 500 ms waits, failures 1 and 2 each
                        // sleep 500 ms and failure 3 ends the loop: three tries and about 1 s of
                        // waiting. A maximum of 0 or less allows a single try.
                        if (++iDisplayChangeAttempt >= displayChangeMaxAttempt)
                        {
                            trace.Log("Set Thinwire for Switch ICA failed.");
                            break;
                        }
                        else
                        {
                            Thread.Sleep(displayChangeWaitMilliseconds);
                        }
                    }
                }

                // NotifyLogon runs after the loop whether or not the switch succeeded. It is
                // skipped only when an exception is thrown earlier.
                DisplayManager.NotifyLogon();
            }
            catch (Exception e)
            {
                trace.Except(e);
            }
            finally
            {
                // On failure the session is cleaned up with listener stop and workstation lock
                // requested and the console restored. The two-argument overload passes
                // BROKENCLASS.Unknown, so the reason is read from the IcaSession.
                if (!success)
                {
                    CleanupSession((EndSessionCaps.StopStackMgr | EndSessionCaps.IssueLockWorkstation), true);
                    trace.Log(FunctionTraceLevel.Error, "(!) Critical error: switch to remote console display failed for sessionId: {0}", SessionId);
                }
            }

            trace.Exit();
            return success;
        }

        /// <summary>
        /// Passes BROKENCLASS.Unknown, which makes the full overload look up the broken reason from
        /// the current IcaSession, if one exists.
        /// </summary>
        protected void CleanupSession(EndSessionCaps caps, bool restoreConsole)
        {
            CleanupSession(caps, restoreConsole, BROKENCLASS.Unknown);
        }

        /// <summary>
        /// Tears the session down in a fixed order: CEIP event, locked-state note, broken reason,
        /// ACR decision, listener stop, workstation lock, driver and display, stack stop, HotCache
        /// flags, per-session fields, completion signals. bAcrDecision and bForAcrReconnect are
        /// computed early and steer listener stopping, locking, stack stopping and relistening
        /// later on, so changing how they are set affects all of those steps.
        /// </summary>
        protected void CleanupSession(EndSessionCaps caps, bool restoreConsole, BROKENCLASS brokenReason)
        {
            // The cancel delay for CleanupSessionListeners is by default 0 but can be adjusted by an admin to avoid loss of data.
            uint delayStopListenersMilliseconds = PorticaService.CleanupSessionListenersCancelDelay;
            // caps is traced as its raw uint value so the log shows the exact flag combination
            // next to the other inputs.
            var trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Comment, "Caps: {0} RestoreConsole: {1} BrokenReason: {2} CleanupSessionListenersCancelDelay: {3}", (uint)caps, restoreConsole, brokenReason, delayStopListenersMilliseconds);

            // Send CEIP Session Disconnect event with session data (CPU usage, Memory usage, Graphic mode , Seamless Mode, etc.)
            CeipLogDisconnectEvent();
            
            // If we were in SessionLocked State at moment of Disconnect/Logoff FSM_CLEANUP transition,
            // then remember that the session was locked before disconnect
            if (CurrentStateName.Contains("Locked"))
            {
                trace.Log(FunctionTraceLevel.Info, "Session locked before disconnect/logoff");
                // This method only ever sets the flag to true; it does not clear it.
                _bSessionLockedBeforeDisconnect = true;
            }

            StopSasWarning();

            // In case there was a nested transaction and we were called from RebindStack it is possible
            // that the IcaSession has already been destroyed in which case the BrokenReason is not available
            if (brokenReason == BROKENCLASS.Unknown)
            {
                // The lookup happens only when the caller gave no reason. If the container holds
                // no IcaSession, brokenReason stays Unknown.
                using (LockedItem<IcaSession> icaSessionLock = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    if (icaSessionLock != null && icaSessionLock.Item != null)
                    {
                        brokenReason = icaSessionLock.Item.BrokenReason;
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Info, "Unable to retrieve IcaSession object (expected) => not setting BrokenReason");
                    }
                }
            }
            trace.Log(FunctionTraceLevel.Info, "BrokenReason: {0}", brokenReason);

            bool bAcrDecision = false;

            // ACR transient listening is only considered when the caller allows it with ProcessAcr.
            if (EndSessionCaps.ProcessAcr == (caps & EndSessionCaps.ProcessAcr))
            {
                // Without the ProcessAcr flag, bAcrDecision stays false and the cookie is cleared
                // just below, whatever the broken reason.
                bAcrDecision = Singleton<StackManager>.Instance.Acr.CheckForTransientListening(brokenReason);
            }

            // The cookie survives only when transient listening was chosen; every other path
            // clears it.
            if (!bAcrDecision)
            {
                Singleton<StackManager>.Instance.Acr.ClearCookie();
            }

            // A disconnect for ACR reconnection is separate from the ACR decision. It skips the
            // listener stop here and the stack stop later, unless bAcrDecision is also true.
            bool bForAcrReconnect = (brokenReason == BROKENCLASS.DisconnectForAcrReconnection);

            // Clean up HDXDirect if necessary.
            if (Singleton<StackManager>.Instance.HdxDirectTriggered)
            {
                // The trigger flag is cleared after cleanup, so a later CleanupSession does not
                // run HdxDirect cleanup again unless it is triggered anew.
                Singleton<StackManager>.Instance.CleanupHdxDirect();
                Singleton<StackManager>.Instance.HdxDirectTriggered = false;
            }

            // Stopping the listeners for ACR reconnect now may disable the "cookie" and requiring reauthentication
            if (!bForAcrReconnect)
            {
                if (EndSessionCaps.StopStackMgr == (caps & EndSessionCaps.StopStackMgr))
                {
                    // The delay selects the mode: 0 stops listeners at once, uint.MaxValue leaves
                    // them running, and any other value, such as 5000, stops them after that many
                    // milliseconds. Both stop calls are passed true.
                    if (delayStopListenersMilliseconds == 0)
                    {
                        Singleton<StackManager>.Instance.StopListeners(true); // asynchronous
                    }
                    else if (delayStopListenersMilliseconds != uint.MaxValue)
                    {
                        Singleton<StackManager>.Instance.StopListenersWithDelay(delayStopListenersMilliseconds, true); // asynchronous
                    }
                }
            }

            // Turn on session is disconnecting
            trace.Log("Set IsIcaSessionDisconnecting HotCache boolean to true");
            // The flag stays true through the lock, driver and stack steps below and is set back
            // to false only after the stack stop decision.
            Singleton<HotCache>.Instance.IsIcaSessionDisconnecting = true;

            if (EndSessionCaps.IssueLockWorkstation == (caps & EndSessionCaps.IssueLockWorkstation))
            {
                // The order of lock/logoff is important here. Lock needs to be done while the user is still 'logged on'
                if (!CurrentStateName.Contains("Locked"))
                {
                    // When the session may return through ACR, a transient listener or Remote PC,
                    // cleanup waits for the lock. The event is reset first so an earlier signal is
                    // not taken for this lock, and the wait is capped at 10 s, after which a
                    // timeout is logged and cleanup goes on. In the other cases the lock is only
                    // requested.
                    if (bAcrDecision || bForAcrReconnect || RemotePc.IsEnabled)
                    {
                        if (!SessionLockedEvent.Reset())
                        {
                            trace.Log(FunctionTraceLevel.Error, "Failed to reset SessionLockedEvent");
                        }

                        RequestLockWorkstation(false);
                        trace.Log("START - Waiting up to 10 seconds for session to be locked");
                        if (SessionLockedEvent.WaitOne(10000))
                        {
                            trace.Log("END - Wait for session to be locked");
                        }
                        else
                        {
                            trace.Log("Timeout waiting for session to be locked");
                        }
                    }
                    else
                    {
                        RequestLockWorkstation(false);
                    }
                }
                else
                {
                    RequestLockWorkstation(false);
                }
            }

            // Under the IcaSession lock, the driver is disabled, the display goes back to local
            // (restoring the console when asked), and pending shutdown is set. A failed display
            // switch is logged and does not stop the next step. With no IcaSession, all three
            // steps are skipped.
            using (LockedItem<IcaSession> icaSessionLock = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                if (icaSessionLock != null && icaSessionLock.Item != null)
                {
                    icaSessionLock.Item.DisableDriver();
                    if (!DisplayManager.SwitchDisplayToLocal(restoreConsole))
                    {
                        trace.Log(FunctionTraceLevel.Error, "DisplayManager.SwitchDisplayToLocal failed");
                    }

                    // Set pending shutdown in DriverCode driver (CDE)
                    icaSessionLock.Item.SetPendingShutdown();
                }
                else
                {
                    trace.Log(FunctionTraceLevel.Info, "Unable to retrieve IcaSession object (expected)");
                }
            }

            // By default, CleanupSession() will stop the stack while the user is still logged on.
            // However, if we receive a MIA event then we do not want to cancel the stack because we could be hosting another ICA client. So if the users
            // session disconnected, and there was an ACR request then we need to stop the stack now because we are initiated the reconnect and we want
            // to get rid of the old protocol stack. If there was no ACR request then we don't need to call this code as we already called it above.
            if (bAcrDecision || (!bForAcrReconnect && (EndSessionCaps.StopStackMgr == (caps & EndSessionCaps.StopStackMgr))))
            {
                // Example: caps = StopStackMgr, with no ACR decision and a reason other than
                // DisconnectForAcrReconnection, stops the stack. The same caps with
                // DisconnectForAcrReconnection do not, and an ACR decision stops it whatever the
                // caps are.
                Singleton<StackManager>.Instance.StopIcaSession(true);
            }

            // Set IsIcaSessionRunning Boolean Flag in the HotCache
            Singleton<HotCache>.Instance.SetIsIcaSessionRunning(false);

            
            // Turn off session is disconnecting
            trace.Log("Set IsIcaSessionDisconnecting HotCache boolean back to false");
            Singleton<HotCache>.Instance.IsIcaSessionDisconnecting = false;

            // Reset IsSmartCard Boolean Flag in the HotCache
            Singleton<HotCache>.Instance.IsSmartCard = false;

            // Resolve bug 67619, reenable input devices if user disconnected session from keyboard hotkeys
            if (restoreConsole)
            {
                // Input devices are re-enabled only when the console is restored; with
                // restoreConsole false the KVM session is not ended here.
                Singleton<KVMControl>.Instance.SessionEnd();

                // Reenable input device sent by NVDA to allow local desktop interaction
                EnableDisableHIDDigitizerInputDevices(true);
            }

            bool bForceAcrReauthentication = false;
            string s1 = CurrentStateName;
            // The state name is read again after the lock request above. A locked state combined
            // with either ACR path marks the next ACR reconnection as needing reauthentication.
            if (s1.Contains("Locked") && (bAcrDecision || bForAcrReconnect))
            {
                trace.Log(FunctionTraceLevel.Info, "Current state: {0} => force ACR reauthentication upon ACR reconnection if any", s1);
                bForceAcrReauthentication = true;
            }

            // Setting the DisplayManager to null is what tells DisplayManager to to discard the object. There is no destroy function that we
            // can call explicitly because DisplayManager might be in use elsewhere. Isolating DisplayManager this way requires that SetDisplayManager
            // minimizes the initial lock on _dispManagerLock.
            Singleton<SessionManager>.Instance.SetDisplayManager(null);

            // Transient ACR listeners start after the display manager is released and before the
            // per-session fields are reset.
            if (bAcrDecision)
            {
                // ACR transient listening state
                // Notify the stack
                Singleton<StackManager>.Instance.StartListenersForAcrTransientListening(Acr.TransientTimeout, true);
            }
            
            // bForceAcrReauthentication is applied after this call, so the value set below is the
            // one present when cleanup ends.
            CleanupAcrDecisionBooleans();

            if (bForceAcrReauthentication)
            {
                _bAcrForceRequiresReauthentication = true;
            }
            
            // These reset the per-session values that the Transfer* methods can copy between
            // instances, so the next session on this FSM starts from the defaults.
            CleanupLastIsReconnect();
            CleanupLastEncryptionLevel();
            CleanupLastLicenseResult();
            CleanupLastClientCredentialsLogonUserStatus();
            CleanupLastBrokeredUserSid();

            // Completion is signaled last, after all state has been reset, so a waiter on either
            // signal sees the cleaned-up session.
            SetCleanupSessionCompletedEvent();
            Singleton<StackManager>.Instance.SignalDisconnected(false);

            trace.Exit();
            return;
        }

        /// <summary>
        /// Each Cleanup* helper resets one group of _last* fields to its default, and
        /// CleanupSession calls several of them near its end. Here the reconnect flag returns to
        /// false.
        /// </summary>
        protected void CleanupLastIsReconnect()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            _lastIsReconnect = false;

            trace.Exit();
        }

        /// <summary>
        /// The reset value is ENCRYPTION_LEVEL_BASIC rather than an unset marker, so after cleanup
        /// the field reads as basic encryption.
        /// </summary>
        protected void CleanupLastEncryptionLevel()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            _lastEncryptionLevel = StackControlCallback.ENCRYPTION_LEVEL.ENCRYPTION_LEVEL_BASIC;

            trace.Exit();
        }

        /// <summary>
        /// Result, message and title are reset together so they stay matched: the result to
        /// LICENSE_RESULT_LICENSED and both texts to empty strings.
        /// </summary>
        protected void CleanupLastLicenseResult()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            _lastLicenseResult = StackControlCallback.LICENSE_RESULT.LICENSE_RESULT_LICENSED;
            _lastLicenseMessage = "";
            _lastLicenseMessageTitle = "";

            trace.Exit();
        }
        /// <summary>
        /// The status returns to NotCalled.
        /// </summary>
        protected void CleanupLastRemoteSessionValidateConnectionStatus()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            _lastRemoteSessionValidateConnectionStatus = RemoteSessionValidateConnectionStatus.NotCalled;

            trace.Exit();
        }

        /// <summary>
        /// Status and SID are reset together, to NotCalled and an empty string.
        /// </summary>
        protected void CleanupLastClientCredentialsLogonUserStatus()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            _lastClientCredentialsLogonUserStatus = ClientCredentialsLogonUserStatus.NotCalled;
            _lastClientCredentialsLogonUserSid = string.Empty;

            trace.Exit();
        }

        protected void CleanupLastBrokeredUserSid()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            _lastBrokeredUserSid = string.Empty;
            trace.Exit();
        }

        /// <summary>
        /// Copies the reconnect flag from another instance of this class, whose private fields are
        /// reachable from here. The value is logged before it is copied, and otherFsm must not be
        /// null.
        /// </summary>
        internal void TransferLastIsReconnectFromOtherFsm(WinBaseFsm otherFsm)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            trace.Log("Last IsReconnect transferred: {0}", otherFsm._lastIsReconnect); 
            _lastIsReconnect = otherFsm._lastIsReconnect;
            trace.Exit();
        }

        /// <summary>
        /// Copies only the encryption level, logging the value first.
        /// </summary>
        internal void TransferLastEncryptionLevelFromOtherFsm(WinBaseFsm otherFsm)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            trace.Log("Last ENCRYPTION_LEVEL transferred: {0}", otherFsm._lastEncryptionLevel);
            _lastEncryptionLevel = otherFsm._lastEncryptionLevel;
            trace.Exit();
        }

        /// <summary>
        /// Message and title are copied with the result so the three stay matched, as in
        /// CleanupLastLicenseResult.
        /// </summary>
        internal void TransferLastLicenseResultFromOtherFsm(WinBaseFsm otherFsm)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            trace.Log("Last LICENSE_RESULT transferred: {0}", otherFsm._lastLicenseResult);
            _lastLicenseResult = otherFsm._lastLicenseResult;
            _lastLicenseMessage = otherFsm._lastLicenseMessage;
            _lastLicenseMessageTitle = otherFsm._lastLicenseMessageTitle;
            trace.Exit();
        }
        /// <summary>
        /// Copies the validation status value and touches no other field.
        /// </summary>
        internal void TransferLastRemoteSessionValidateConnectionStatus(WinBaseFsm otherFsm)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            trace.Log("Last Brokered RemoteSession ValidateConnection error indicator transferred: {0}", otherFsm._lastRemoteSessionValidateConnectionStatus);
            _lastRemoteSessionValidateConnectionStatus = otherFsm._lastRemoteSessionValidateConnectionStatus;
            trace.Exit();
        }

        /// <summary>
        /// The SID string is logged in full before it is copied.
        /// </summary>
        internal void TransferLastBrokeredUserSid(WinBaseFsm otherFsm)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            trace.Log("Last Brokered UserSid transferred: {0}", otherFsm._lastBrokeredUserSid);
            _lastBrokeredUserSid = otherFsm._lastBrokeredUserSid;
            trace.Exit();
        }

        /// <summary>
        /// Passes the resultant MSI policy by reference to the IcaSession under its lock. If no
        /// lock object is returned, nothing is sent and msiResultant is left as the caller passed
        /// it.
        /// </summary>
        protected void EnableMultiStream(ref MSI_RESULTANT_INFO msiResultant)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod()); 

            using (LockedItem<IcaSession> icaSessionLock = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                if (icaSessionLock != null)
                {
                    trace.Log(FunctionTraceLevel.Info, "Send MultiStream (MSI) user policy to RemoteConsole (ICA) Stack");
                    icaSessionLock.Item.EnableMultiStream(ref msiResultant);
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// Lets the stack fill capMsi under the IcaSession lock. When no lock object is returned,
        /// capMsi keeps the values the caller passed in.
        /// </summary>
        protected void QueryMultiStreamCapabilities(ref CAP_MULTI_STREAM_ICA capMsi)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            using (LockedItem<IcaSession> icaSessionLock = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
            {
                if (icaSessionLock != null)
                {
                    trace.Log(FunctionTraceLevel.Info, "Query MultiStream (MSI) capabilities from the (ICA) Stack");
                    icaSessionLock.Item.QueryMultiStreamCapabilities(ref capMsi);
                }
            }

            trace.Exit();
        }
    }
    // ReSharper restore InconsistentNaming
}
