/*
 * Exposes the stack-control entry points a broker calls to prepare listeners for incoming ICA or
 * RDP connections, act on sessions by key and query stack capabilities, and relays session,
 * application and listener events back through a StackControlCallback object. Most entry points
 * look a session up in the SessionManager singleton, act on its state machine or on the
 * StackManager listeners, and report bad keys as COMException HRESULTs. Many of them log non-COM
 * exceptions and return a default value instead of failing. Every PrepareForConnection variant
 * funnels into PrepareForConnectionBase, which checks console state, takes over a running remote
 * session, starts listeners and then reports ports and an address. The high-availability flag set
 * there for a zero key is cleared by CancelPrepareForConnection with a zero key, and in AutoListen
 * debug mode the callback relays return fixed results without creating a callback object.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

using Obrotro.Utils.Diagnostics;
using Obrotro.GroupPolicy.Accessors;
using Obrotro.GroupPolicy.GpfxObjects;
using Obrotro.LaunchErrorReporter;

using Obrotro.Portica.Base;
using Obrotro.Portica.Interop;

using Obrotro.StackControlService;
using Obrotro.StackControlCallback;

using PROTOCOL_TYPE = Obrotro.StackControlService.PROTOCOL_TYPE;
using IP_ADDRESS_TYPE = Obrotro.StackControlService.IP_ADDRESS_TYPE;
using HRESULT = Obrotro.Portica.COM_STATUS;

namespace Obrotro.Portica
{
    /// <summary>
    /// Implements the three stack-control interfaces on one object that other code reaches through
    /// Singleton&lt;BrokerAgentFacade&gt;. Its per-instance state is the high-availability flag and
    /// the negotiated credential-security value, both read and written by the methods below.
    /// </summary>
    [CLSCompliant(false)]
    public class BrokerAgentFacade : IStackControl, IStackControl2, IStackControl3
    {
        /// <summary>
        /// Returns the shared instance held by Singleton&lt;BrokerAgentFacade&gt;. SetStackFeatures
        /// writes to this same shared instance rather than to the object it is called on.
        /// </summary>
        internal static BrokerAgentFacade Instance
        {
            get { return Singleton<BrokerAgentFacade>.Instance; }
        }

        /// <summary>
        /// HRESULT thrown by RestartVda when no console session, or no registered session agent for
        /// it, can be found. The unchecked cast lets a value with the high bit set be stored in an
        /// int.
        /// </summary>
        private const int E_SHUTDOWN_FAILED = unchecked((int)0x8000900C);
        /// <summary>
        /// HRESULT thrown by BrokerAgentValidateConnection for both the DENIED and the
        /// DENIED_UNLICENSED outcomes, so a caller can tell the two apart only by the exception
        /// message.
        /// </summary>
        private const int E_CONNECTION_DENIED = unchecked((int)0x8000900B);

        /// <summary>
        /// Set to true when an ICA PrepareForConnection arrives with the zero key, meaning
        /// listeners were started with no brokered console key. It is cleared only by
        /// CancelPrepareForConnection with the zero key, and IsHighAvailabilityModeEnabled and
        /// IsHighAvailabilityModeDisabled expose it.
        /// </summary>
        private bool _bHighAvailabilityModeEnabled;
        /// <summary>
        /// Never assigned, so it keeps default(Guid). Every method below compares keys against it
        /// as the "no session key" sentinel that the log messages call the Zero GUID.
        /// </summary>
        private readonly Guid ZeroGuid;

        //=== IStackControl ==============================================================

        // Cancel a previous PrepareForConnection operation as AttachProtocol returned an error
        public void CancelPrepareForConnection(Guid SessionKey)
        {
            // A nonzero key must name a known state machine, or E_INVALIDARG is thrown. A
            // console-type session then stops the listeners, while a remote session is left
            // untouched. Any non-COM exception is only logged, so the broker sees success even if
            // stopping the listeners failed.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            trace.Log(FunctionTraceLevel.FUNCTION_LOG, "SessionKey: {0}", SessionKey);
            try
            {
                // The zero key is the high-availability exit. It stops the listeners
                // unconditionally and clears the flag that PrepareForConnectionBase set when it
                // started them for a zero key.
                if (ZeroGuid != SessionKey)
                {
                    Fsm fsm = Singleton<SessionManager>.Instance.RetrieveWinFsm(SessionKey);
                    if (null == fsm)
                    {
                        throw new COMException("Invalid SessionKey", (int)HRESULT.E_INVALIDARG);
                    }

                    String currentFsmStateName = fsm.CurrentStateName;
                    // Both prefixes are tested because a name starting with "RemoteConsole" does
                    // not start with "Console". A remote-session state matches neither prefix and
                    // falls through to the branch that does nothing.
                    if (currentFsmStateName.StartsWith("Console") || currentFsmStateName.StartsWith("RemoteConsole")) // covers ConsoleLockedByAgent too
                    {
                        trace.Log(FunctionTraceLevel.FUNCTION_LOG, "Stopping listener");
                        Singleton<StackManager>.Instance.StopListeners(bWait: true);
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.FUNCTION_LOG, "SessionKey is for a RemoteSession => do nothing");
                    }
                }
                else // Zero SessionKey: leaving the quiescent mode where listeners started 
                     // without the knowledge of the console login
                {
                    trace.Log(FunctionTraceLevel.FUNCTION_LOG, "SessionKey is Zero GUID => leave High Availability mode => Stopping listener");
                    Singleton<StackManager>.Instance.StopListeners(bWait: true);
                    // The flag is cleared only after StopListeners returns. If that call throws,
                    // the flag stays set and the exception is logged and swallowed by the handler
                    // below.
                    _bHighAvailabilityModeEnabled = false;
                }
            }
            catch (COMException)
            {
                // COM errors, such as the E_INVALIDARG raised above, pass through unchanged with
                // their HRESULT. Only other exception types are swallowed.
                throw;
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }
            finally
            {
                trace.Exit();
            }
        }

        // informs session of disconnect, or shadow session of shadow
        public void Disconnect(Guid SessionKey)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            trace.Log(FunctionTraceLevel.FUNCTION_LOG, "SessionKey: {0}", SessionKey);
            try
            {
                // A false result from DisconnectUser means no session matched the key and is
                // reported as E_INVALIDARG. Any other failure is logged and swallowed, so the
                // caller sees success.
                if (!Singleton<SessionManager>.Instance.DisconnectUser(SessionKey))
                {
                    throw new COMException("Invalid SessionKey", (int)HRESULT.E_INVALIDARG);
                }
            }
            catch (COMException)
            {
                throw;
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }
            finally
            {
                trace.Exit();
            }
        }


        // returns the list of sessions managed by the stack
        public string[] EnumerateSessionKeys()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Stays null if the lookup throws before the array is allocated, so a null return
            // tells the caller the enumeration failed. An empty array means no nonzero keys were
            // found.
            string[] sessionKeyStrings = null;

            try
            {
                Guid[] sessionKeys = Singleton<SessionManager>.Instance.RetrieveFsmActiveSessionKeys();

                // Two passes walk the same snapshot: the first counts the nonzero keys so the
                // result array has exactly that size, and the second fills it. For example, keys
                // {A, zero, B} give a count of 2 and the result {"A", "B"}, and the zero entry is
                // only logged.
                uint nbNonZeroSessionKeys = 0;
                foreach (Guid sessionKey in sessionKeys)
                {
                    if (sessionKey != ZeroGuid)
                    {
                        nbNonZeroSessionKeys++;
                    }
                }

                sessionKeyStrings = new string[nbNonZeroSessionKeys];

                int idx = 0;
                foreach (Guid sessionKey in sessionKeys)
                {
                    if (sessionKey != ZeroGuid)
                    {
                        trace.Log(FunctionTraceLevel.VERBOSE_LOG, "Found sessionKey: {0}", sessionKey);
                        // idx advances only for nonzero keys, so it stops at the count from the
                        // first pass and never runs past the end of the array.
                        sessionKeyStrings[idx++] = sessionKey.ToString();
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.BASIC_LOG, "Found Session with invalid sessionKey: {0}", sessionKey);
                    }
                }
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }

            trace.Exit();

            return sessionKeyStrings;
        }


        // Retrieves an impersonation handle for a session
        public uint GetUserToken(Guid SessionKey, uint SrcProcessId)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            trace.Log(FunctionTraceLevel.FUNCTION_LOG, "SessionKey: {0} Process ID: {1}", SessionKey, SrcProcessId);

            // Stays 0 if a non-COM exception is swallowed below, so a 0 return always means no
            // token was produced.
            uint hToken = 0;

            try
            {
                // An unknown key raises E_INVALIDARG in the else branch, before any token request
                // is made.
                WinBaseFsm winFsm = Singleton<SessionManager>.Instance.RetrieveWinFsm(SessionKey);
                if (null != winFsm)
                {
                    hToken = (uint)winFsm.RequestUserTokenHandle((int)SrcProcessId);
                    // A zero handle from the state machine is treated as a refusal and raised as
                    // E_ACCESSDENIED instead of being returned.
                    if (hToken == 0)
                    {
                        throw new COMException("Failed to provide trusted user token", (int)HRESULT.E_ACCESSDENIED);
                    }
                }
                else
                {
                    throw new COMException("Invalid SessionKey", (int)HRESULT.E_INVALIDARG);
                }
            }
            catch (COMException)
            {
                throw;
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }
            finally
            {
                trace.Exit();
            }

            return hToken;
        }


        // terminates a session, logging off the user
        public void LogoffUser(Guid SessionKey)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            trace.Log(FunctionTraceLevel.FUNCTION_LOG, "SessionKey: {0}", SessionKey);
            try
            {
                // Same contract as Disconnect: false from the session manager becomes
                // E_INVALIDARG, and any other exception is logged and swallowed.
                if (!Singleton<SessionManager>.Instance.LogoffUser(SessionKey))
                {
                    throw new COMException("Invalid SessionKey", (int)HRESULT.E_INVALIDARG);
                }
            }
            catch (COMException)
            {
                throw;
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }
            finally
            {
                trace.Exit();
            }
        }

        // Begin a Newly Broker Connection Session or Reconnection Session
        public ProtocolIPPortDetails PrepareForConnection(PROTOCOL_TYPE ProtocolType, Guid SessionKey, 
            int IsReconnect, uint Timeout, string ClientIpAddress, IP_ADDRESS_TYPE ClientIpAddressType)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            try
            {
                // IsV2 is false, so the base leaves the UDP details at their USE_TCP defaults, and
                // this local copy is discarded. Unlike the session methods above, any non-COM
                // exception that escapes the base is rethrown as E_FAIL with its message, so a
                // failure here is never silent.
                ProtocolIPPortDetails ippd = PrepareForConnectionBase(ProtocolType, SessionKey, 
                    IsReconnect, Timeout, ClientIpAddress, ClientIpAddressType, out ProtocolUdpPortDetails dummyUdpPortDetails, false);
                return ippd;
            }
            catch (COMException cex)
            {
                trace.Except(cex);
                throw;
            }
            catch (Exception ex)
            {
                trace.Except(ex);
                throw new COMException(ex.Message, (int)HRESULT.E_FAIL);
            }
            finally
            {
                trace.Exit();
            }
        } // PrepareForConnection

        //=== IStackControl2 ===========================================================

        public ProtocolIPPortDetails PrepareForConnection2(PROTOCOL_TYPE ProtocolType, Guid SessionKey, 
            int IsReconnect, uint Timeout, string ClientIpAddress, IP_ADDRESS_TYPE ClientIpAddressType, 
            out ProtocolUdpPortDetails udpPortDetails)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            ProtocolIPPortDetails ippd = new ProtocolIPPortDetails();
            try
            {
                // Same path as PrepareForConnection, except IsV2 is true so udpPortDetails is
                // filled for ICA. The ippd created before the try is replaced on success and never
                // returned on failure.
                ippd = PrepareForConnectionBase(ProtocolType, SessionKey, 
                    IsReconnect, Timeout, ClientIpAddress, ClientIpAddressType, out udpPortDetails, true);
                return ippd;
            }
            catch (COMException cex)
            {
                trace.Except(cex);
                throw;
            }
            catch (Exception ex)
            {
                trace.Except(ex);
                throw new COMException(ex.Message, (int)HRESULT.E_FAIL);
            }
            finally
            {
                trace.Exit();
            }
        } // PrepareForConnection2

        //=== IStackControl3 ===========================================================

        public ProtocolIPPortDetails PrepareForConnection3(PROTOCOL_TYPE ProtocolType, Guid SessionKey, 
            int IsReconnect, uint Timeout, string ClientIpAddress, IP_ADDRESS_TYPE ClientIpAddressType, 
            out uint rendezvousEnabled, out ProtocolUdpPortDetails udpPortDetails)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
                var kIcaMiscellaneaAccessors = new IcaMiscellaneaAccessors(LockSetting.Agent, CacheSetting.PerSession);
                // The rendezvous flag depends only on the RendezvousProtocol policy value read
                // through the per-session accessor, not on how preparation turns out. For example,
                // a true policy gives CONNECTION_TYPE_RENDEZVOUS, and false gives
                // CONNECTION_TYPE_DIRECT.
                rendezvousEnabled = kIcaMiscellaneaAccessors.RendezvousProtocol ? (uint)CONNECTION_TYPE.CONNECTION_TYPE_RENDEZVOUS : (uint)CONNECTION_TYPE.CONNECTION_TYPE_DIRECT;
                trace.Log(FunctionTraceLevel.FUNCTION_LOG, "PrepareForConnection HDX Policy rendezvousEnabled: {0}", rendezvousEnabled);

            ProtocolIPPortDetails ippd = new ProtocolIPPortDetails();
            try
            {
                ippd = PrepareForConnectionBase(ProtocolType, SessionKey,
                    IsReconnect, Timeout, ClientIpAddress, ClientIpAddressType, out udpPortDetails, true);
                return ippd;
            }
            catch (COMException cex)
            {
                trace.Except(cex);
                throw;
            }
            catch (Exception ex)
            {
                trace.Except(ex);
                throw new COMException(ex.Message, (int)HRESULT.E_FAIL);
            }
            finally
            {
                trace.Exit();
            }
        } // PrepareForConnection3

        public ProtocolIPPortDetails PrepareForConnection5(PROTOCOL_TYPE ProtocolType, Guid SessionKey,
            int IsReconnect, uint Timeout, string ClientIpAddress, IP_ADDRESS_TYPE ClientIpAddressType,
            string transactionId, out string VdaAuthInfo, out uint rendezvousEnabled, out ProtocolUdpPortDetails udpPortDetails)
        {
            // Compared with PrepareForConnection4, this version also returns VdaAuthInfo. It
            // reports three launch events: start before the base call, error just before either
            // rethrow, and end only after a normal return, because both catch blocks throw.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Set before the fetch so that, if GetVdaAuthInfo throws and the error is swallowed,
            // both the out value and the Length logged below are defined. In that case the length
            // logged is 0.
            VdaAuthInfo = "";

            var kIcaMiscellaneaAccessors = new IcaMiscellaneaAccessors(LockSetting.Agent, CacheSetting.PerSession);
            rendezvousEnabled = kIcaMiscellaneaAccessors.RendezvousProtocol ? (uint)CONNECTION_TYPE.CONNECTION_TYPE_RENDEZVOUS : (uint)CONNECTION_TYPE.CONNECTION_TYPE_DIRECT;
            trace.Log(FunctionTraceLevel.FUNCTION_LOG, "PrepareForConnection HDX Policy rendezvousEnabled: {0}", rendezvousEnabled);

            try
            {
                // A failure here is only logged. Preparation still goes ahead, and the caller
                // receives whatever VdaAuthInfo holds at that point.
                VdaAuthInfoClass.GetVdaAuthInfo(ref VdaAuthInfo);
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }

            trace.Log(FunctionTraceLevel.FUNCTION_LOG, "VdaCert of Length {0} obtained", VdaAuthInfo.Length);

            ProtocolIPPortDetails ippd = new ProtocolIPPortDetails();
            try
            {
                LaunchErrorReporter.Reporter.ObrotroCvadLaunchEvent(transactionId, "PrepareForConnection", "start",
                    "PREPARE", "VDA received a request to prepare for an incoming ICA connection", "VdaSessionMgrWS");

                // The same base call as PrepareForConnection2, with IsV2 true so the UDP ports and
                // HDX-over-UDP policy are reported for ICA.
                ippd = PrepareForConnectionBase(ProtocolType, SessionKey,
                    IsReconnect, Timeout, ClientIpAddress, ClientIpAddressType, out udpPortDetails, true);
            }
            catch (COMException cex)
            {
                // The error event is sent before the rethrow, so the launch report gets
                // PREPARE_FAILED for COM errors too, and those keep their own HRESULT.
                LaunchErrorReporter.Reporter.ObrotroCvadLaunchEvent(transactionId, "PrepareForConnection", "error",
                    "PREPARE_FAILED",
                    "VDA failed to process the request to prepare for an incoming ICA connection or reconnection", "VdaSessionMgrWS");

                trace.Except(cex);
                throw;
            }
            catch (Exception ex)
            {
                LaunchErrorReporter.Reporter.ObrotroCvadLaunchEvent(transactionId, "PrepareForConnection", "error",
                    "PREPARE_FAILED",
                    "VDA failed to process the request to prepare for an incoming ICA connection or reconnection", "VdaSessionMgrWS");

                trace.Except(ex);
                // A non-COM exception is wrapped as E_FAIL with its original message, after the
                // same PREPARE_FAILED event.
                throw new COMException(ex.Message, (int)HRESULT.E_FAIL);
            }
            finally
            {
                trace.Exit();
            }

            // Runs after the finally block, so trace.Exit is logged before the end event.
            // Execution reaches this line only when the base call returned normally.
            LaunchErrorReporter.Reporter.ObrotroCvadLaunchEvent(transactionId, "PrepareForConnection", "end", "PREPARE_OK",
                    "VDA processed a request to prepare for an incoming ICA connection or reconnection", "VdaSessionMgrWS");

            return ippd;
        } // PrepareForConnection5

        public ProtocolIPPortDetails PrepareForConnection4(PROTOCOL_TYPE ProtocolType, Guid SessionKey, int IsReconnect, uint Timeout, string ClientIpAddress, IP_ADDRESS_TYPE ClientIpAddressType, string transactionId, out uint rendezvousEnabled, out ProtocolUdpPortDetails udpPortDetails)
        {
            // Same flow as PrepareForConnection5 without the VdaAuthInfo fetch: the rendezvous
            // flag comes from policy, then the start, error or end launch events surround the
            // shared base call with IsV2 true.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            var kIcaMiscellaneaAccessors = new IcaMiscellaneaAccessors(LockSetting.Agent, CacheSetting.PerSession);
            rendezvousEnabled = kIcaMiscellaneaAccessors.RendezvousProtocol ? (uint)CONNECTION_TYPE.CONNECTION_TYPE_RENDEZVOUS : (uint)CONNECTION_TYPE.CONNECTION_TYPE_DIRECT;
            trace.Log(FunctionTraceLevel.FUNCTION_LOG, "PrepareForConnection HDX Policy rendezvousEnabled: {0}", rendezvousEnabled);

            ProtocolIPPortDetails ippd = new ProtocolIPPortDetails();
            try
            {
                LaunchErrorReporter.Reporter.ObrotroCvadLaunchEvent(transactionId, "PrepareForConnection", "start",
                    "PREPARE", "VDA received a request to prepare for an incoming ICA connection", "VdaSessionMgrWS");

                ippd = PrepareForConnectionBase(ProtocolType, SessionKey,
                    IsReconnect, Timeout, ClientIpAddress, ClientIpAddressType, out udpPortDetails, true);
            }
            catch (COMException cex)
            {
                LaunchErrorReporter.Reporter.ObrotroCvadLaunchEvent(transactionId, "PrepareForConnection", "error",
                    "PREPARE_FAILED",
                    "VDA failed to process the request to prepare for an incoming ICA connection or reconnection", "VdaSessionMgrWS");

                trace.Except(cex);
                throw;
            }
            catch (Exception ex)
            {
                LaunchErrorReporter.Reporter.ObrotroCvadLaunchEvent(transactionId, "PrepareForConnection", "error",
                    "PREPARE_FAILED",
                    "VDA failed to process the request to prepare for an incoming ICA connection or reconnection", "VdaSessionMgrWS");

                trace.Except(ex);
                throw new COMException(ex.Message, (int)HRESULT.E_FAIL);
            }
            finally
            {
                trace.Exit();
            }

            LaunchErrorReporter.Reporter.ObrotroCvadLaunchEvent(transactionId, "PrepareForConnection", "end", "PREPARE_OK",
                    "VDA processed a request to prepare for an incoming ICA connection or reconnection", "VdaSessionMgrWS");

            return ippd;
        } // PrepareForConnection4

        public uint PrepareRendezvousConnection(int protocol, string token, string fqdn, UInt16 port, out RendezvousDetails rendezvousDetails)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // The token argument is replaced by a fixed mask in the log line, so its value is
            // never written to the trace. The protocol, FQDN and port are logged as given.
            trace.Log(FunctionTraceLevel.FUNCTION_LOG,
                "rendezvousProtocol: {0}  rendezvousToken: {1}  rendezvousFqdn: {2}  rendezvousPort: {3}",
                protocol, "***", fqdn, port);

            rendezvousDetails = new RendezvousDetails();

            try
            {
                // This first version fixes the transaction id to the text of Guid.Empty and the
                // rendezvous version to 1. PrepareRendezvousConnection2 takes both values from its
                // caller.
                uint stackCtlStatus = Singleton<StackManager>.Instance.RendezvousRequest(protocol, token, fqdn, port, Guid.Empty.ToString(), 1);
                // The StackManager status is returned both as the method result and in
                // rendezvousDetails.Status, so a caller can read it from either place.
                rendezvousDetails.Status = stackCtlStatus;

                trace.Log(FunctionTraceLevel.FUNCTION_LOG, "PrepareRendezvousConnection return status = {0}", stackCtlStatus);
                return stackCtlStatus;
            }
            catch (Exception ex)
            {
                trace.Log("ex{0}", ex.Message);
                // Every failure, whatever its type, becomes E_UNEXPECTED here, unlike the
                // PrepareForConnection family, which keeps COM HRESULTs and maps the rest to
                // E_FAIL. The message is logged with a plain Log call, not Except.
                throw new COMException(ex.Message, (int)HRESULT.E_UNEXPECTED);
            }
            finally
            {
                trace.Exit();
            }
        } // PrepareRendezvousConnection

        public uint PrepareRendezvousConnection2(int protocol, string token, string fqdn, UInt16 port, string transactionId, int rendezvousVersion, out RendezvousDetails rendezvousDetails)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            trace.Log(FunctionTraceLevel.FUNCTION_LOG,
                "rendezvousProtocol: {0}  rendezvousToken: {1}  rendezvousFqdn: {2}  rendezvousPort: {3} transactionId {4} rendezvousVersion: {5}",
                protocol, "***", fqdn, port, transactionId, rendezvousVersion);

            rendezvousDetails = new RendezvousDetails();

            try
            {
                // Same as PrepareRendezvousConnection, except the caller's transaction id and
                // rendezvous version go through to the StackManager request unchanged.
                uint stackCtlStatus = Singleton<StackManager>.Instance.RendezvousRequest(protocol, token, fqdn, port, transactionId, rendezvousVersion);
                rendezvousDetails.Status = stackCtlStatus;

                trace.Log(FunctionTraceLevel.FUNCTION_LOG, "PrepareRendezvousConnection return status = {0}", stackCtlStatus);
                return stackCtlStatus;
            }
            catch (Exception ex)
            {
                trace.Log("ex{0}", ex.Message);
                throw new COMException(ex.Message, (int)HRESULT.E_UNEXPECTED);
            }
            finally
            {
                trace.Exit();
            }
        } // PrepareRendezvousConnection2

        // AttachProtocol is the last step before allowing a logon, so perform state check
        public ProtocolIPPortDetails PrepareForConnectionBase(PROTOCOL_TYPE ProtocolType, Guid SessionKey,
            int IsReconnect, uint Timeout, string ClientIpAddress, IP_ADDRESS_TYPE ClientIpAddressType,
            out ProtocolUdpPortDetails udpPortDetails, bool IsV2)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // The work runs in three phases: console-state check and key rebinding, takeover of
            // any running remote session, and listener start for ICA. Then the listener ports and
            // a local address are reported in either the V1 or the V2 shape, depending on IsV2.
            trace.Log(FunctionTraceLevel.FUNCTION_LOG, "ProtocolType: {0} SessionKey: {1} IsReconnect: {2} Timeout: {3} ClientIpAddress: {4} ClientIpAddressType: {5} IsV2: {6}",
                                  ProtocolType, SessionKey, IsReconnect, Timeout, ClientIpAddress, ClientIpAddressType, IsV2);

            // Starts empty. For PROTOCOL_TYPE_UNKNOWN neither port-reporting block runs, so the
            // caller gets this default-valued object back.
            ProtocolIPPortDetails ippd = new ProtocolIPPortDetails();

            udpPortDetails = new ProtocolUdpPortDetails();
            // This USE_TCP default stays in place for RDP, for UNKNOWN and for every IsV2-false
            // call. Only the ICA branch of the V2 path replaces it with the policy value.
            udpPortDetails.HdxOverUdp = HDX_OVER_UDP.USE_TCP;

            try
            {
                //
                // for ICA: do special processing if a console connection is being trying to connect
                //          when a previously created NPA winfsm has not logged out yet.
                //
                // In non-HA mode: as a useful side effect, the Brokeragent StateIsBusy state affects the external contract:
                //                 - PrepareForConnection allows multiple concurrent Console ICA sessions (one stack cb, multiple protocol stack cb)
                //                 - PrepareForConnection fails when a  RemoteSession is being taken over by a RemoteConsole,
                //                   because although brokeragent console session fsm has transitioned StateIsIdle when remote stack fsm
                //                   has moved to StateIsBusy, brokeragent console session fsm won't reset StateIsBusy until session logout completion
                if (ProtocolType == PROTOCOL_TYPE.PROTOCOL_TYPE_ICA || ProtocolType == PROTOCOL_TYPE.PROTOCOL_TYPE_UNKNOWN)
                {
                    // Applies to UNKNOWN as well as ICA, so an UNKNOWN request can also be refused
                    // or can rebind the console key, although it later gets no ports.
                    WinBaseFsm fsm = Singleton<SessionManager>.Instance.RetrieveConsoleWinFsm();
                    if (null != fsm)
                    {
                        //
                        // if we get a session key and it is the same as the active console 
                        // session key, we are good to go as per the contract
                        //
                        if ( (SessionKey != fsm.SessionKey) && (!fsm.CurrentStateName.Equals("ConsoleLoggedOut")))
                        {
                            throw new COMException("Active console is not logged out", (int)HRESULT.E_FAIL);
                        }
                        else
                        {
                            //
                            // If we get a session key and it is not the same as the active console
                            // session key, and the active session has logged out, 
                            // then navigate the ConsoleLoggedOut event with the
                            // session key obtained here as it is the key for the new 
                            // session which we expect to happen to allow listen for it
                            //

                            // If we get a zero session key, ignore it as it is a side effect of a normal shutdown
                            if (ZeroGuid != SessionKey)
                            {
                                trace.Log(FunctionTraceLevel.FUNCTION_LOG, 
                                    "Console session SessionKey override => previous SessionKey: {0} new SessionKey: {1}",
                                    fsm.SessionKey, SessionKey);
                                // Replaces the console state machine's key with the brokered one.
                                // When the request key already equals the console key, the same
                                // value is set again.
                                fsm.SetBrokeredSessionKey(SessionKey);
                            }
                            else
                            {
                                trace.Log(FunctionTraceLevel.FUNCTION_LOG, "Specified SessionKey is Zero GUID => do not override SessionKey");
                            }
                        }
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.FUNCTION_LOG, "No active console session found => cannot override SessionKey");
                    }
                }
                //
                // take over any active remote session for ICA or RDP
                //
                if (PROTOCOL_TYPE.PROTOCOL_TYPE_ICA == ProtocolType || PROTOCOL_TYPE.PROTOCOL_TYPE_RDP == ProtocolType)
                {
                    // A running ICA session leads to a triggered disconnect followed by two
                    // bounded waits. A timeout in either wait is only logged, and preparation
                    // continues.
                    if (Singleton<HotCache>.Instance.GetIsIcaSessionRunning()) // => in this case ProtocolType is ICA
                    {
                        // note: applies to a remote LaunchType too because:
                        //       - remote session with RDP launch type (fake approach where PROTOCOL_TYPE.PROTOCOL_TYPE_ICA with Rdp GUID is used): remote session is disconnnected then reconnected => prepareForConnection(PROTOCOL_TYPE.PROTOCOL_TYPE_ICA) => it will trigger the remote session disconnect
                        //       - remote session with ICA launch type: prepareForConnection(PROTOCOL_TYPE.PROTOCOL_TYPE_ICA) => it will trigger the remote session disconnect
                        trace.Log(FunctionTraceLevel.FUNCTION_LOG, "PrepareForConnection for RemoteConsole or RemoteSession with RemoteConsole already connected => trigger an immediate RemoteConsole Disconnect");
                        // The IcaSession lock is held only for this using block, so it is released
                        // before either 20-second wait below starts.
                        using (var obj = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                        {
                            //
                            // After reboot and prior to a console logoff, we might be inbetween the end of the sessionreg event (at session creation) 
                            // and the time winservice posts the various congrats messages (after the processing of the loggedon event).
                            // At such time, IcaSession is created but not yet initialized (handles of service, client name, client address
                            // are all set to invalid).
                            //
                            // A subsequent PrepareForConnection accesses this uninitialized IcaSession to fill-in some details (such as IP address)
                            // to retrieve the previous IP address. To workaround the pb in the short term, do not attempt to disconnect
                            // if IcaSession exists but is uninitialized.
                            //
                            if ((obj is object) && (obj.Item is object))
                            {
                                // In the ACR standalone debug mode the session is found but not
                                // disconnected. The waits below still run, so they may take their
                                // full timeouts.
                                if (!PorticaService.IsAcrDebugModeForStandaloneSelected)
                                {
                                    obj.Item.TriggerDisconnect();
                                }
                            }
                            else
                            {
                                trace.Log(FunctionTraceLevel.FUNCTION_LOG, "Unable to retrieve IcaSession object (expected) => do not trigger a disconnect");
                            }
                        }

                        //
                        // Here we are trying to wait here until the remote session is disconnected before returning.
                        // Otherwise Prepare may return to the CSGW in the middle of a disconnect.
                        //

                        //
                        // First, wait for the remote disconnect to disconnect the remote fsm.
                        //
                        trace.Log(FunctionTraceLevel.FUNCTION_LOG, "Begin to wait for RemoteConsole stack state to become idle");
                        bool bRes = false;
                        try
                        {
                            // Blocks for up to 20000 ms on the StackManager idle event. False
                            // means it timed out, and the code goes on without raising an error.
                            // Together with the locked-state wait below, the worst case is about
                            // 40 seconds.
                            bRes = Singleton<StackManager>.Instance.StateIsIdle.WaitOne(20000); // true if the ManualResetEvent is in signaled state
                        }
                        catch (Exception ex)
                        {
                            trace.Except(ex);
                        }
                        finally
                        {
                            trace.Log(FunctionTraceLevel.FUNCTION_LOG, "Finished to wait for RemoteConsole stack state to become idle with {0}", bRes ? "success" : "failure (timeout)");
                        }

                        //
                        // Then wait until the remote session actually moves from the RemoteSessionDisconnectCall where it gets 
                        // stuck when we disconnect/reconnect the console to the RemoteSessionDisconnected (where Broker will close cleanly).
                        //
                        WinBaseFsm remote = null;
                        if (Singleton<SessionManager>.Instance.LookupRemoteConsoleFsm(out remote))
                        {
                            // The event is reset before the state is read. If the machine becomes
                            // locked after the check, the event is set after this reset and the
                            // wait sees it. Resetting after the check could erase that signal and
                            // cost the full 20 seconds.
                            remote.ResetSessionInLockedStateEvent();
                            // Contains rather than StartsWith, so any state name with "Locked"
                            // anywhere in it counts as already locked and skips the wait.
                            if (remote.CurrentStateName.Contains("Locked"))
                            {
                                trace.Log(FunctionTraceLevel.FUNCTION_LOG, "Found RemoteConsole already in locked state => nothing to do");
                            }
                            else
                            {
                                trace.Log(FunctionTraceLevel.FUNCTION_LOG, "Begin to wait for RemoteConsole session to be in locked state");
                                try
                                {
                                    bRes = remote.SessionInLockedStateEvent.WaitOne(20000); // true if the ManualResetEvent is in signaled state
                                }
                                catch (Exception ex)
                                {
                                    trace.Except(ex);
                                }
                                finally
                                {
                                    trace.Log(FunctionTraceLevel.FUNCTION_LOG, "Finished to wait for RemoteConsole session to be in locked state with {0}", bRes ? "success" : "failure (timeout)");
                                }
                            }
                        }
                        else
                        {
                            trace.Log(FunctionTraceLevel.BASIC_LOG, "Failed to find RemoteConsoleFsm (unexpected) => nothing to do");
                        }
                    }
                    else // => in this case ProtocolType is ICA or Rdp as per the test protocol type
                    {
                        trace.Log(FunctionTraceLevel.FUNCTION_LOG, "PrepareForConnection for RemoteConsole or RemoteSession with RemoteConsole not already connected => possible RemoteSession takeover by RemoteConsole or RemoteSession");
                        //==== => for the RemoteSession takeover by RemoteConsole collision (which causes a PrepareForConnection error for the RemoteConsole): ==== 
                        if (ZeroGuid != SessionKey) // not RemoteConsole (which has a Zero GUID SessionKey)
                        {
                            // => SessionKey is not a Zero GUID
                            WinBaseFsm remoteFsm = Singleton<SessionManager>.Instance.RetrieveRemoteSessionWinFsm(SessionKey);

                            if (null != remoteFsm)
                            {
                                String currentFsmStateName = remoteFsm.CurrentStateName;
                                trace.Log(FunctionTraceLevel.FUNCTION_LOG,
                                    "Found RemoteSession session for SessionKey: {0} with current state: {1}",
                                    SessionKey, currentFsmStateName);

                                // Every state whose name does not start with
                                // "RemoteSessionDisconnected" is treated as live, and the session
                                // is disconnected with synchronous: true before preparation
                                // continues.
                                if (!currentFsmStateName.StartsWith("RemoteSessionDisconnected"))
                                {
                                    trace.Log(FunctionTraceLevel.FUNCTION_LOG, "Non-disconnected RemoteSession found => disconnect session");
                                    remoteFsm.TriggerRemoteSessionDisconnect(synchronous: true);
                                }
                                else
                                {
                                    trace.Log(FunctionTraceLevel.FUNCTION_LOG, "Disconnected RemoteSession found => do nothing");
                                }
                            }
                            else
                            {
                                trace.Log(FunctionTraceLevel.FUNCTION_LOG, "No RemoteSession found for SessionKey: {0} => do nothing", SessionKey);
                            }
                        }
                        else
                        {
                            trace.Log(FunctionTraceLevel.FUNCTION_LOG, "Specified SessionKey is Zero GUID => not RemoteSession takevover => do nothing");
                        }
                    }
                }
                //
                // initialize the ICA session and tell tslib the address and port
                // being used for the ica session
                //
                if (ProtocolType == PROTOCOL_TYPE.PROTOCOL_TYPE_ICA)
                {
                    trace.Log(FunctionTraceLevel.FUNCTION_LOG, "PrepareForConnection for RemoteConsole => always start a listener");
                    // The flag is set before StartListeners, so it stays set even when listener
                    // start fails and the method throws.
                    if (ZeroGuid == SessionKey)
                    {
                        trace.Log(FunctionTraceLevel.FUNCTION_LOG, "SessionKey is Zero GUID => enter High Availability mode");
                        _bHighAvailabilityModeEnabled = true;
                    }

                    //
                    // set up the listen wherever we are
                    //
                    int iRetVal = Singleton<StackManager>.Instance.StartListeners(Timeout, bWait: true);
                    // A nonzero status from StartListeners becomes the COMException HRESULT
                    // itself, so the broker sees the stack's own code rather than E_FAIL.
                    if (0 != iRetVal) // 0 == SC_OK
                    {
                        trace.AOLogSupport(FunctionTraceLevel.AO_INFO,
                           "ICA CONNECTION - Failed to start Listener while preparing for connection. This will cause the connection to fail.");
                        throw new COMException("StartListener Failed", iRetVal);
                    }
                }
            }
            catch (Exception ex)
            {
                // COM errors from the phases above are rethrown. Any other exception is logged,
                // and execution falls through to port reporting, so the caller still gets whatever
                // ports the StackManager currently reports.
                trace.Except(ex);
                if (ex is COMException) throw;
                // note: we discard previous exception and do not populate the ippd to return from this code to preserve exiting behavior but may need to be reviewed as they may even lack synch with Ctrl code
            }

            if (false == IsV2) // => IStackControl vs. IStackControl2/IStackControl3
            {
                //
                // obtain listener values and fill in ippd for use by winstation driver
                //
                if (PROTOCOL_TYPE.PROTOCOL_TYPE_ICA == ProtocolType)
                {
                    // These ports are read after StartListeners ran, so they reflect the listeners
                    // just started. If that phase failed with a non-COM exception, they reflect
                    // whatever state the StackManager was left in.
                    ippd.IcaRdpPort = Singleton<StackManager>.Instance.IcaListeningPort;
                    ippd.SslPort = Singleton<StackManager>.Instance.SslListeningPort;
                    ippd.CgpPort = Singleton<StackManager>.Instance.CgpListeningPort;
                    ippd.Html5Port = Singleton<StackManager>.Instance.WebSocketsListeningPort;

                    String ipLocal = "127.0.0.1"; // use 127.0.0.1 if any pb recovering using DNS
                    AddressFamily addrFamily = AddressFamily.InterNetwork; // AF_INET, consistently with 127.0.0.1
                    try
                    {
                        // Resolves this host's own name and uses only the first address returned,
                        // so the reported address depends on the resolver's ordering. If
                        // resolution fails or returns no entries, the loopback default and
                        // InterNetwork stay in place.
                        IPAddress[] localIpAddrs = Dns.GetHostEntry(Dns.GetHostName()).AddressList;

                        if (localIpAddrs.Length > 0)
                        {
                            ipLocal = localIpAddrs[0].ToString();
                            addrFamily = localIpAddrs[0].AddressFamily; // AF_INET: 2, AF_INET6: 23 (https://docs.microsoft.com/en-us/windows/win32/winsock/socket-address-structures-2)
                        }
                    }
                    catch (Exception ex)
                    {
                        trace.Except(ex);
                    }

                    ippd.IpAddress = ipLocal;
                    // The family decides the reported type. For example, a first entry of IPv6
                    // gives IP_ADDRESS_TYPE_IPV6, and any family other than the two tested is
                    // reported as IPV4 even though the address text may not be IPv4.
                    if (addrFamily == AddressFamily.InterNetwork)
                    {
                        ippd.IpAddressType = IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV4;
                    }
                    else if (addrFamily == AddressFamily.InterNetworkV6)
                    {
                        ippd.IpAddressType = IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV6;
                    }
                    else
                    {
                        ippd.IpAddressType = IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV4;
                    }
                }

                if (PROTOCOL_TYPE.PROTOCOL_TYPE_RDP == ProtocolType)
                {
                    // The well-known RDP default is kept when the registry key or the PortNumber
                    // value is missing, when the value is not a DWORD, or when the read throws.
                    UInt32 rdpPortNumber = 3389;
                    try
                    {
                        using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(
                            @"System\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp"))
                        {
                            if (null != registryKey)
                            {
                                object obj = registryKey.GetValue("PortNumber");
                                if ((null != obj) && (RegistryValueKind.DWord == registryKey.GetValueKind("PortNumber")))
                                {
                                    // A REG_DWORD value comes back boxed as Int32, which can be
                                    // unboxed only as Int32. The second cast then reinterprets
                                    // that number as UInt32.
                                    rdpPortNumber = (UInt32)((Int32)obj);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        trace.Except(ex);
                    }
                    ippd.IcaRdpPort = rdpPortNumber;

                    // The RDP address is always the IPv4 loopback, whatever DNS returns, and no
                    // SSL, CGP or HTML5 ports are set for RDP.
                    String ipLocal = "127.0.0.1"; // use 127.0.0.1 if any pb recovering using DNS

                    ippd.IpAddress = ipLocal;

                    ippd.IpAddressType = IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV4;
                }

                trace.Log(FunctionTraceLevel.FUNCTION_LOG,
                    "ProtocolIPPortDetails: IcaRdpPort: {0} SslPort: {1} CgpPort: {2} Html5Port: {3} IpAddress: {4} IpAddressType: {5}",
                    ippd.IcaRdpPort, ippd.SslPort, ippd.CgpPort, ippd.Html5Port, ippd.IpAddress, ippd.IpAddressType);
            }
            else // IStackControl2/IStackControl3
            {
                //
                // obtain listener values and fill in ippd for use by winstation driver
                //
                if (PROTOCOL_TYPE.PROTOCOL_TYPE_ICA == ProtocolType)
                {
                    ippd.IcaRdpPort = Singleton<StackManager>.Instance.IcaListeningPort;
                    ippd.SslPort = Singleton<StackManager>.Instance.SslListeningPort;
                    ippd.CgpPort = Singleton<StackManager>.Instance.CgpListeningPort;
                    ippd.Html5Port = Singleton<StackManager>.Instance.WebSocketsListeningPort;

                    // The UDP ports mirror the TCP listener ports one for one: ICA to UdpIcaPort,
                    // SSL to UdpDtlsPort and CGP to UdpCgpPort. UDP HTML5 is reported as 0.
                    udpPortDetails.UdpIcaPort = Singleton<StackManager>.Instance.IcaListeningPort;
                    udpPortDetails.UdpDtlsPort = Singleton<StackManager>.Instance.SslListeningPort;
                    udpPortDetails.UdpCgpPort = Singleton<StackManager>.Instance.CgpListeningPort;
                    udpPortDetails.UdpHtml5Port = 0; // CCSSC-746: => UDP HTML5 (DTLS/TCP) unsupported yet
                    
                    var kIcaMiscellaneaAccessors = new IcaMiscellaneaAccessors(LockSetting.Agent, CacheSetting.PerSession);
                    // The cast keeps the numeric policy value, so the policy's numbering must line
                    // up with the HDX_OVER_UDP members for the client to read it correctly.
                    udpPortDetails.HdxOverUdp = (HDX_OVER_UDP)kIcaMiscellaneaAccessors.HDXAdaptiveTransport; // CCSSC-5870: client side prediction (default: HDX_OVER_UDP.USE_NO_UDP or HDX_OVER_UDP.USE_UDP_FIRST, i.e. DISABLE or ENABLE_PREFERRED)
                    
                    String ipLocal = "127.0.0.1"; // use 127.0.0.1 if any pb recovering using DNS
                    AddressFamily addrFamily = AddressFamily.InterNetwork; // AF_INET, consistently with 127.0.0.1
                    try
                    {
                        IPAddress[] localIpAddrs = Dns.GetHostEntry(Dns.GetHostName()).AddressList;

                        if (localIpAddrs.Length > 0)
                        {
                            ipLocal = localIpAddrs[0].ToString();
                            addrFamily = localIpAddrs[0].AddressFamily; // AF_INET: 2, AF_INET6: 23 (https://docs.microsoft.com/en-us/windows/win32/winsock/socket-address-structures-2)
                        }
                    }
                    catch (Exception ex)
                    {
                        trace.Except(ex);
                    }
                    
                    ippd.IpAddress = ipLocal;
                    if (addrFamily == AddressFamily.InterNetwork)
                    {
                        ippd.IpAddressType = IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV4;
                    }
                    else if (addrFamily == AddressFamily.InterNetworkV6)
                    {
                        ippd.IpAddressType = IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV6;
                    }
                    else
                    {
                        ippd.IpAddressType = IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV4;
                    }
                }
                if (PROTOCOL_TYPE.PROTOCOL_TYPE_RDP == ProtocolType)
                {
                    UInt32 rdpPortNumber = 3389;
                    try
                    {
                        // Same registry read as the V1 branch, with 3389 kept when the value is
                        // absent or not a DWORD and any exception only logged.
                        using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(
                            @"System\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp"))
                        {
                            Object obj = registryKey.GetValue("PortNumber");
                            if ((null != obj) && (RegistryValueKind.DWord == registryKey.GetValueKind("PortNumber")))
                            {
                                rdpPortNumber = (UInt32)(Int32)obj;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        trace.Except(ex);
                    }
                    ippd.IcaRdpPort = rdpPortNumber;

                    String ipLocal = "127.0.0.1"; // use 127.0.0.1 if any pb recovering using DNS

                    ippd.IpAddress = ipLocal;

                    ippd.IpAddressType = IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV4;
                }
                trace.Log(FunctionTraceLevel.FUNCTION_LOG,
                    "ProtocolIPPortDetails/ProtocolUdpPortDetails: IcaRdpPort: {0} SslPort: {1} CgpPort: {2} Html5Port: {3} UdpIcaPort: {4} UdpDtlsPort: {5} UdpCgpPort: {6} UdpHtml5Port: {7} HdxOverUdp: {8} IpAddress: {9} IpAddressType: {10}",
                    ippd.IcaRdpPort, ippd.SslPort, ippd.CgpPort, ippd.Html5Port, udpPortDetails.UdpIcaPort, udpPortDetails.UdpDtlsPort, udpPortDetails.UdpCgpPort, udpPortDetails.UdpHtml5Port, udpPortDetails.HdxOverUdp, ippd.IpAddress, ippd.IpAddressType);
            }

            trace.Exit();

            return ippd;
        } // PrepareForConnectionBase

        //=== unused IStackControl2 functions =============================================================================

        public byte[] QueryRdsCal(int rdsCalId)
        {
            // Stub kept to satisfy the interface. It logs that the call is not supported and
            // returns null, without looking at rdsCalId beyond logging it.
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            trace.Log(FunctionTraceLevel.FUNCTION_LOG, "rdsCalId: {0}", rdsCalId);
            trace.Log(FunctionTraceLevel.BASIC_LOG, "IStackControl QueryRdsCal is not supported by Workstation");
            trace.Exit();

            return null;
        }

        /// <summary>
        /// Stub: logs that the call is not supported and returns null instead of an empty array.
        /// </summary>
        public int[] QueryRdsCalIds()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            trace.Log(FunctionTraceLevel.BASIC_LOG, "IStackControl QueryRdsCalIds is not supported by Workstation");
            trace.Exit();

            return null;
        }

        /// <summary>
        /// Stub: logs that the call is not supported and ignores the ids, so nothing is marked.
        /// </summary>
        public void MarkRdsCalsReplicated(int[] rdsCalIds)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            trace.Log(FunctionTraceLevel.BASIC_LOG, "IStackControl MarkRdsCalsReplicated is not supported by Workstation");
            trace.Exit();
        }


        //=== IStackControl3 =============================================================================

        // Bit-mask of supported protocols.
        public void QueryStackCapabilities(out uint SupportedProtocols, out string StackVersion,
            out uint StackCapabilities, out uint StackMaxCredSecAlg)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // The two protocol values are combined with bitwise OR into the mask, which relies on
            // them being distinct bits.
            SupportedProtocols = (uint)PROTOCOL_TYPE.PROTOCOL_TYPE_ICA | (uint)PROTOCOL_TYPE.PROTOCOL_TYPE_RDP;
            StackVersion = "1.0";
            StackCapabilities = 0;
            // Queried fresh on every call, so it reports the library's maximum even after
            // SetStackFeatures has changed StackCredSecAlg.
            StackMaxCredSecAlg = (uint)CredentialSecurity.CredSec_QueryMaxVersion();

            trace.Log(FunctionTraceLevel.FUNCTION_LOG,
                "SupportedProtocols: {0} StackVersion: {1} StackCapabilities: {2} StackMaxCredSecAlg: {3}",
                SupportedProtocols, StackVersion, StackCapabilities, StackMaxCredSecAlg);

            trace.Exit();
            return;
        }

        // Used to support the VDAAPI
        public uint SendMessageToSession(Guid SessionKey, string MessageTitle, string MessageText, uint Style, uint Timeout)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            trace.Log(FunctionTraceLevel.FUNCTION_LOG, "SessionKey: {0} MessageTitle: {1} MessageText: {2} Style: {3} Timeout: {4}",
                SessionKey, MessageTitle, MessageText, Style, Timeout);

            uint id = 0;

            try
            {
                // A null or empty title or text is replaced by a single space, so the byte lengths
                // passed below are always at least 2.
                if ((null == MessageTitle) || (0 == MessageTitle.Length))
                {
                    trace.Log(FunctionTraceLevel.BASIC_LOG, "Detected null or empty string MessageTitle => replace by ' '");
                    MessageTitle = " ";
                }

                if ((null == MessageText) || (0 == MessageText.Length))
                {
                    trace.Log(FunctionTraceLevel.BASIC_LOG, "Detected null or empty string MessageText => replace by ' '");
                    MessageText = " ";
                }

                WinBaseFsm winFsm = Singleton<SessionManager>.Instance.RetrieveWinFsm(SessionKey);
                if (null == winFsm)
                {
                    throw new COMException("Invalid SessionKey", (int)HRESULT.E_INVALIDARG);
                }

                int sessionId = winFsm.SessionId;

                uint result = 0;
                // WTSSendMessage takes the title and message lengths in bytes, hence Length * 2
                // for UTF-16 strings: "Hi" gives 4. With bWait false the call returns without
                // waiting for the user to respond, and the response it writes becomes the returned
                // id.
                if (!Wtsapi32.WTSSendMessage(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint)sessionId, MessageTitle, (uint)(MessageTitle.Length * 2),
                    MessageText, (uint)(MessageText.Length * 2), Style, Timeout, out result, false))
                {
                    // A failed send is only logged with the last Win32 error, and the method
                    // returns 0 without throwing.
                    int lastSysError = Marshal.GetLastWin32Error();

                    trace.Log(FunctionTraceLevel.BASIC_LOG, "Wtsapi32.WTSSendMessage: failed with last error: {0}", lastSysError);
                }
                else
                {
                    id = result;
                }
            }
            catch (COMException)
            {
                throw;
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }
            finally
            {
                trace.Exit();
            }

            return id;
        } // SendMessageToSession

        // Starts recording an ICA session
        // @return If the recording is started successfully, return true. Otherwise, return false
        public bool StartRecording(Guid SessionKey, bool NotifyUser)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            trace.Log(FunctionTraceLevel.FUNCTION_LOG, "SessionKey: {0}", SessionKey);

            bool result = false;

            try
            {
                // The key is checked only for existence. Recording then acts on the single
                // IcaSession held in LockedContainer, not on a session chosen by the key.
                if (null == Singleton<SessionManager>.Instance.RetrieveWinFsm(SessionKey))
                {
                    throw new COMException("Invalid SessionKey", (int)HRESULT.E_INVALIDARG);
                }

                using (var icaSessionLockHolder = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    // Any non-COM exception here, including one caused by a missing IcaSession
                    // item, is logged and swallowed, and the method returns false.
                    result = icaSessionLockHolder.Item.StartCtxSrSessionRecording(NotifyUser);
                }
            }
            catch (COMException)
            {
                throw;
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }
            finally
            {
                trace.Exit();
            }

            return result;
        }

        // Stops recording an ICA session
        // @return If the recording is stopped successfully, return true. Otherwise, return false
        public bool StopRecording(Guid SessionKey)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            trace.Log(FunctionTraceLevel.FUNCTION_LOG, "SessionKey: {0}", SessionKey);

            bool result = false;

            try
            {
                if (null == Singleton<SessionManager>.Instance.RetrieveWinFsm(SessionKey))
                {
                    throw new COMException("Invalid SessionKey", (int)HRESULT.E_INVALIDARG);
                }

                using (var icaSessionLockHolder = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    // Same shape as StartRecording: key existence checked, then the single locked
                    // IcaSession stops recording, and any non-COM failure returns false.
                    result = icaSessionLockHolder.Item.StopCtxSrSessionRecording();
                }
            }
            catch (COMException)
            {
                throw;
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }
            finally
            {
                trace.Exit();
            }

            return result;
        }

        // Gets the recording status of an ICA session
        // @return If the status can be retrieved successfully, return true. Otherwise, return false
        public bool GetRecordingStatus(Guid SessionKey, out bool IsRecording)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            trace.Log(FunctionTraceLevel.FUNCTION_LOG, "SessionKey: {0}", SessionKey);

            bool result = false;
            // Set to false up front so the out value is defined when the key check throws or the
            // status call fails.
            IsRecording = false;

            try
            {
                if (null == Singleton<SessionManager>.Instance.RetrieveWinFsm(SessionKey))
                {
                    throw new COMException("Invalid SessionKey", (int)HRESULT.E_INVALIDARG);
                }

                using (var icaSessionLockHolder = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
                {
                    // The result reports whether the status could be read. IsRecording carries the
                    // recording state itself and is meaningful only when the result is true.
                    result = icaSessionLockHolder.Item.GetCtxSrSessionRecordingStatus(out IsRecording);
                    trace.Log(FunctionTraceLevel.FUNCTION_LOG, "Get IsRecording: {0}", IsRecording);
                }
            }
            catch (COMException)
            {
                throw;
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }
            finally
            {
                trace.Exit();
            }

            return result;
        }

        //=== /IStackControl2 =============================================================================


        //=== /IStackControl3 =============================================================================

        public uint StackCredSecAlg // initialized from QueryMaxVersion
        {
            get
            {
                // Holds the credential-security value chosen for the stack. It starts at the
                // library maximum and is overwritten by SetStackFeatures.
                return _stackCredSecAlg;
            }

            set
            {
                _stackCredSecAlg = value;
            }
        }

        public bool IsHighAvailabilityModeEnabled
        {
            get
            {
                // Reflects _bHighAvailabilityModeEnabled as set by PrepareForConnectionBase and
                // cleared by CancelPrepareForConnection.
                return _bHighAvailabilityModeEnabled;
            }
        }

        public bool IsHighAvailabilityModeDisabled
        {
            get
            {
                // Always the negation of IsHighAvailabilityModeEnabled, read from the same field.
                return !_bHighAvailabilityModeEnabled;
            }
        }

        /// <summary>
        /// The field initializer runs when the object is constructed, so the library's maximum
        /// version is queried once per instance before any SetStackFeatures call.
        /// </summary>
        private uint _stackCredSecAlg = (uint)CredentialSecurity.CredSec_QueryMaxVersion();


        public void SetStackFeatures(uint StackFeatures, uint HashCrypMethod)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            trace.Log(FunctionTraceLevel.FUNCTION_LOG, "StackFeatures {0} HashCrypMethod {1}", StackFeatures, HashCrypMethod);

            // Writes HashCrypMethod to the shared singleton instance rather than to this object.
            // StackFeatures is only logged and not stored.
            Singleton<BrokerAgentFacade>.Instance.StackCredSecAlg = HashCrypMethod;

            trace.Exit();
        }

        public void RestartVda()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            try
            {
                // A restart request is sent to the console session's agent and answered
                // synchronously. If there is no console session, or its agent is not registered,
                // E_SHUTDOWN_FAILED is thrown instead.
                WinBaseFsm consoleFsm = Singleton<SessionManager>.Instance.RetrieveConsoleWinFsm();
                if (null != consoleFsm)
                {
                    //
                    // the following call will decide whether SendToSessionAgent or Message Queueing will be
                    // used to deliver the message, depends on whether SessionAgent for this session is
                    // registered
                    //

                    int sessionId = consoleFsm.SessionId;

                    if (Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(sessionId))
                    {
                        MsgInitiateSystemShutdownReq req = new MsgInitiateSystemShutdownReq("",
                            0,
                            true,
                            true,
                            ShutdownReasonFlags.SHTDN_REASON_FLAG_PLANNED);

                        int linkedId = 0;

                        try
                        {
                            // Entering the context first gives the request its linkedId before it
                            // is sent. The same context is then waited on, left, and read for the
                            // reply.
                            SendReceiveContext sendReceiveContext = Singleton<SendReceiveManager>.Instance.EnterSendReceiveContext(req);
                            linkedId = sendReceiveContext.LinkedId;
                            trace.Log(FunctionTraceLevel.FUNCTION_LOG,
                                "Sending MsgInitiateSystemShutdownReq with linkedId: {0}", linkedId);

                            // Do not lock the console FSM for this call as it requires the results of the shutdown
                            // prepare operation and would therefore block.
                            Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(sessionId, req);

                            trace.Log(FunctionTraceLevel.FUNCTION_LOG,
                                "Before waiting to receive MsgInitiateSystemShutdownReq with linkedId: {0}", linkedId);

                            // No timeout, this has to be synchronous
                            Singleton<SendReceiveManager>.Instance.WaitForSendReceiveContext(sendReceiveContext, -1);

                            trace.Log(FunctionTraceLevel.FUNCTION_LOG,
                                "After waiting to receive MsgInitiateSystemShutdownReq with linkedId: {0}", linkedId);

                            // The context is left before the reply is examined. MessageToReceive
                            // is still read from the same context object afterwards.
                            Singleton<SendReceiveManager>.Instance.LeaveSendReceiveContext(sendReceiveContext);

                            Message rspMsg = sendReceiveContext.MessageToReceive;

                            const int MSG_INITIATE_SYSTEM_SHUTDOWN_RSP = 6159;
                            // The message type is checked first and then the runtime type through
                            // an as-cast. Either mismatch is only logged, and rsp.Result is logged
                            // but never changes what RestartVda returns.
                            if (rspMsg.MessageType == MSG_INITIATE_SYSTEM_SHUTDOWN_RSP)
                            {
                                MsgInitiateSystemShutdownRsp rsp = rspMsg as MsgInitiateSystemShutdownRsp;
                                if (null != rsp)
                                {
                                    trace.Log(FunctionTraceLevel.FUNCTION_LOG,
                                        "Succeeded to receive MsgInitiateSystemShutdownRsp with linkedId: {0} Result: {1}",
                                        linkedId, rsp.Result);
                                }
                                else
                                {
                                    trace.Log(FunctionTraceLevel.BASIC_LOG,
                                        "Received message of message type: {0} within invalid runtime object of type: {1}",
                                        rspMsg.MessageType, rspMsg.GetType());
                                }
                            }
                            else
                            {
                                trace.Log(FunctionTraceLevel.BASIC_LOG,
                                    "Received unexpected message of message type: {0}",
                                    rspMsg.MessageType);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure during the exchange is logged and swallowed, so the
                            // broker sees a normal return even if no shutdown was started.
                            trace.Except(ex);
                        }
                    }
                    else // Session agent not registered
                    {
                        trace.Log(FunctionTraceLevel.BASIC_LOG,
                            "SessionAgent for Console session not registered => failed to initiate shutdown");
                        // Raised inside the outer try, but the COMException handler rethrows it
                        // unchanged, so the broker receives E_SHUTDOWN_FAILED.
                        throw new COMException("Failed to initiate shutdown", E_SHUTDOWN_FAILED);
                    }
                }
                else
                {
                    trace.Log(FunctionTraceLevel.BASIC_LOG, "Unable to find Console session => failed to initiate shutdown");
                    throw new COMException("Failed to initiate shutdown", E_SHUTDOWN_FAILED);
                }
            }
            catch (COMException)
            {
                throw;
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }
            finally
            {
                trace.Exit();
            }
        } // RestartVda

        //=== IStackControlCallback ======================================================

        public void NotifyConnected(Guid sessionKey, int sessionId)
        {
            // Every Notify overload ignores sessionId and forwards only the key, event and reason.
            // The two-argument forms pass SESSION_EVENT_REASON_NONE.
            BrokerAgentNotifySessionEvent(sessionKey,
                StackControlCallback.SESSION_EVENT.SESSION_EVENT_CONNECT,
                SESSION_EVENT_REASON.SESSION_EVENT_REASON_NONE);
        }

        public void NotifyConnected(Guid sessionKey, int sessionId, SESSION_EVENT_REASON sessionEventReason)
        {
            BrokerAgentNotifySessionEvent(sessionKey,
                StackControlCallback.SESSION_EVENT.SESSION_EVENT_CONNECT,
                sessionEventReason);
        }

        public void NotifyLogon(Guid sessionKey, int sessionId)
        {
            BrokerAgentNotifySessionEvent(sessionKey,
                SESSION_EVENT.SESSION_EVENT_LOGON,
                SESSION_EVENT_REASON.SESSION_EVENT_REASON_NONE);
        }

        public void NotifyLogon(Guid sessionKey, int sessionId, SESSION_EVENT_REASON sessionEventReason)
        {
            BrokerAgentNotifySessionEvent(sessionKey,
                SESSION_EVENT.SESSION_EVENT_LOGON,
                sessionEventReason);
        }

        public void NotifyLogonComplete(Guid sessionKey, int sessionId)
        {
            BrokerAgentNotifySessionEvent(sessionKey,
                SESSION_EVENT.SESSION_EVENT_LOGONCOMPLETE,
                SESSION_EVENT_REASON.SESSION_EVENT_REASON_NONE);
        }

        public void NotifyLogonComplete(Guid sessionKey, int sessionId, SESSION_EVENT_REASON sessionEventReason)
        {
            BrokerAgentNotifySessionEvent(sessionKey,
                SESSION_EVENT.SESSION_EVENT_LOGONCOMPLETE,
                sessionEventReason);
        }

        public void NotifyDisconnect(Guid sessionKey, int sessionId)
        {
            BrokerAgentNotifySessionEvent(sessionKey,
                SESSION_EVENT.SESSION_EVENT_DISCONNECT,
                SESSION_EVENT_REASON.SESSION_EVENT_REASON_NONE);
        }

        public void NotifyDisconnect(Guid sessionKey, int sessionId, SESSION_EVENT_REASON sessionEventReason)
        {
            BrokerAgentNotifySessionEvent(sessionKey,
                SESSION_EVENT.SESSION_EVENT_DISCONNECT,
                sessionEventReason);
        }

        public void NotifyReconnect(Guid sessionKey, int sessionId)
        {
            BrokerAgentNotifySessionEvent(sessionKey,
                SESSION_EVENT.SESSION_EVENT_RECONNECT,
                SESSION_EVENT_REASON.SESSION_EVENT_REASON_NONE);
        }

        public void NotifyReconnect(Guid sessionKey, int sessionId, SESSION_EVENT_REASON sessionEventReason)
        {
            BrokerAgentNotifySessionEvent(sessionKey,
                SESSION_EVENT.SESSION_EVENT_RECONNECT,
                sessionEventReason);
        }

        public void NotifyPreLogoff(Guid sessionKey, int sessionId)
        {
            BrokerAgentNotifySessionEvent(sessionKey,
                SESSION_EVENT.SESSION_EVENT_PRELOGOFF,
                SESSION_EVENT_REASON.SESSION_EVENT_REASON_NONE);
        }

        public void NotifyPreLogoff(Guid sessionKey, int sessionId, SESSION_EVENT_REASON sessionEventReason)
        {
            BrokerAgentNotifySessionEvent(sessionKey,
                SESSION_EVENT.SESSION_EVENT_PRELOGOFF,
                sessionEventReason);
        }

        public void NotifyLogoff(Guid sessionKey, int sessionId)
        {
            // A logoff is reported as SESSION_EVENT_TERMINATE with the LOGOFF reason, the same
            // event NotifyTerminate sends with a caller-chosen reason.
            BrokerAgentNotifySessionEvent(sessionKey,
                SESSION_EVENT.SESSION_EVENT_TERMINATE,
                SESSION_EVENT_REASON.SESSION_EVENT_REASON_LOGOFF);
        }

        public void NotifyTerminate(Guid sessionKey, int sessionId, SESSION_EVENT_REASON sessionEventReason)
        {
            BrokerAgentNotifySessionEvent(sessionKey,
                SESSION_EVENT.SESSION_EVENT_TERMINATE,
                sessionEventReason);
        }

        // Get a list of reverse seamless application groups which can be started in the reverse seamless sessions.
        //
        // Returns:  A list of application groups one for each application group to be started on the reverse seamless sessions, or NULL if there is an error.
        public RSApp[] BrokerAgentEnumerateReverseSeamlessApps(Guid SessionKey)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            trace.Log(FunctionTraceLevel.FUNCTION_LOG, "SessionKey: {0}", SessionKey);

            // In AutoListen debug mode an empty array is returned, while a callback failure below
            // returns null, so a caller can tell the two cases apart.
            if (PorticaService.IsAutoListenDebugModeSelected)
            {
                // In CWSVDATester AS2PICA auto listen mode, we want to bypass the Reverse Seamless check, because we have no other graceful option
                trace.Log("PicaSvc running in AutoListen debug mode => return empty RSApp array");
                trace.Exit();
                return new RSApp[0];
            }

            RSApp[] rsApps = null;

            try
            {
                // A new callback object is created for each call. Any exception leaves rsApps
                // null, which is what the caller receives.
                IStackControlCallback3 iStackControlCallback3 = new StackControlCallback.StackControlCallback();
                rsApps = iStackControlCallback3.EnumerateReverseSeamlessApps(SessionKey);
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }

            trace.Exit();
            return rsApps;
        } // BrokerAgentEnumerateReverseSeamlessApps

        // Check if the reverse seamless session is using Published Resources (PR) 
        public AppLaunchInfo BrokerAgentGetAppLaunchInfo(String BrowserName)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            trace.Log(FunctionTraceLevel.FUNCTION_LOG, "BrowserName: {0}", BrowserName);

            if (PorticaService.IsAutoListenDebugModeSelected)
            {
                // In CWSVDATester AS2PICA tester auto listen mode, we can't have the StackControlCallback active, so we will fake the AppLaunchInfo
                trace.Log("PicaSvc running in AutoListen debug mode => return default AppLaunchInfo");
                trace.Exit();
                return (new AppLaunchInfo());
            }

            // Created up front so the catch block has an object to fill with fallback values when
            // the callback fails.
            AppLaunchInfo appInfo = new AppLaunchInfo();

            try
            {
                IStackControlCallback3 iStackControlCallback3 = new StackControlCallback.StackControlCallback();
                appInfo = iStackControlCallback3.GetAppLaunchInfo(BrowserName);
            }
            catch (Exception ex)
            {
                trace.Except(ex);
                // if BacAgent app launch info = get this from the call above => default to calc.exe (it is supported by CWSVDATester simulated LaunchType = ReverseSeamless)
                appInfo.ConfiguredFTAs = null;
                appInfo.DisplayName = "Calc";
                appInfo.CommandLineExecutable = @"c:\windows\system32\calc.exe";
                appInfo.CommandLineArguments = "";
                appInfo.WorkingDirectory = @"c:\windows\system32";
                appInfo.CpuPriorityLevel = "Normal";
                appInfo.AudioRequired = 0;
                appInfo.WaitForPrinterCreation = 0;
                appInfo.Encryption = 0;
            }

            trace.Exit();

            return appInfo;
        } // BrokerAgentGetAppLaunchInfo

        public INITIAL_PROGRAM_TYPE BrokerAgentIsPublishedApp(AppLaunchRefInfo appLaunchRefInfo, in bool bAcrConnection)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            trace.Log(FunctionTraceLevel.FUNCTION_LOG, "BrowserName: {0}", appLaunchRefInfo.BrowserName);

            if (PorticaService.IsAutoListenDebugModeSelected)
            {
                // In CWSVDATester autolisten mode, we always want to use the Desktop initial launch
                trace.Log("PicaSvc running in AutoListen debug mode => return INITIAL_PROGRAM_TYPE.INITIAL_PROGRAM_TYPE_DESKTOP");
                trace.Exit();
                return INITIAL_PROGRAM_TYPE.INITIAL_PROGRAM_TYPE_DESKTOP;
            }

            INITIAL_PROGRAM_TYPE rpcResult = INITIAL_PROGRAM_TYPE.INITIAL_PROGRAM_TYPE_UNKNOWN;

            try
            {
                // The cast throws InvalidCastException when the callback object does not implement
                // IStackControlCallback6. Like any other failure, that is logged and
                // INITIAL_PROGRAM_TYPE_UNKNOWN is returned.
                IStackControlCallback6 iStackControlCallback6 = (IStackControlCallback6)new StackControlCallback.StackControlCallback();
                
                // A non-ACR connection passes the whole AppLaunchRefInfo to IsPublishedApp2, while
                // an ACR connection passes only the browser name to IsPublishedApp.
                if (!bAcrConnection)
                {
                    rpcResult = iStackControlCallback6.IsPublishedApp2(appLaunchRefInfo);
                }
                else
                {
                    rpcResult = iStackControlCallback6.IsPublishedApp(appLaunchRefInfo.BrowserName);
                }
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }

            trace.Exit();

            return rpcResult;
        } // BrokerAgentIsPublishedApp

        // Broker calls into PICA which in turn calls StackControl to notify it when the app in the console session
        // has exited
        public void BrokerAgentNotifyAppEvent(Guid SessionKey, AppEvent Event, String BrowserName)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            trace.Log(FunctionTraceLevel.FUNCTION_LOG, "SessionKey: {0} Event: {1} BrowserName: {2}", SessionKey, Event, BrowserName);

            if (PorticaService.IsAutoListenDebugModeSelected)
            {
                // In CWSVDATester AS2PICA auto listen mode, we want to bypass the app event callback because we have no hidden
                // application instance to terminate 
                trace.Log("PicaSvc running in AutoListen debug mode => do nothing");
                trace.Exit();
                return;
            }

            try
            {
                // The inputs are checked in order: event kind, then browser name, then key. Only
                // AppExited or AppKilled with a nonempty name and a nonzero key is forwarded, and
                // a rejected call is only logged.
                if ((AppEvent.AppEvent_AppExited != Event) && (AppEvent.AppEvent_AppKilled != Event))
                {
                    trace.Log(FunctionTraceLevel.BASIC_LOG, "Invalid AppEvent passed: {0}", Event);
                }
                else if (String.IsNullOrEmpty(BrowserName))
                {
                    trace.Log(FunctionTraceLevel.BASIC_LOG, "BrowserName cannot be null or empty");
                }
                else if (ZeroGuid == SessionKey)
                {
                    trace.Log(FunctionTraceLevel.BASIC_LOG, "Invalid session key passed: {0}", SessionKey);
                }
                else
                {
                    IStackControlCallback3 iStackControlCallback3 = new StackControlCallback.StackControlCallback();
                    iStackControlCallback3.NotifyAppEvent(SessionKey, Event, BrowserName);
                }
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }

            trace.Exit();
        } // BrokerAgentNotifyAppEvent

        public void BrokerAgentNotifyConnectEvent(StackControlCallback.PROTOCOL_TYPE protocolType)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            trace.Log(FunctionTraceLevel.FUNCTION_LOG, "ProtocolType: {0}", protocolType);

            if (PorticaService.IsAutoListenDebugModeSelected)
            {
                trace.Log("PicaSvc running in AutoListen debug mode => do nothing");
                trace.Exit();
                return;
            }

            try
            {
                IStackControlCallback3 iStackControlCallback3 = new StackControlCallback.StackControlCallback();
                // A new callback object per call. The protocol type is forwarded unchanged, and
                // any failure is logged and swallowed.
                iStackControlCallback3.NotifyConnectEvent(protocolType);
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }

            trace.Exit();
        } // BrokerAgentNotifyConnectEvent

        public void BrokerAgentNotifyListenerStateChange(ListenerState ListenerState, StackControlCallback.PROTOCOL_TYPE protocolType)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            trace.Log(FunctionTraceLevel.FUNCTION_LOG, "ListenerState: {0} ProtocolType: {1}", ListenerState, protocolType);

            if (PorticaService.IsAutoListenDebugModeSelected)
            {
                trace.Log("PicaSvc running in AutoListen debug mode => do nothing");
                trace.Exit();
                return;
            }

            try
            {
                IStackControlCallback3 iStackControlCallback3 = new StackControlCallback.StackControlCallback();
                // Forwards the listener state and protocol unchanged. Like the other relays, it
                // does nothing in AutoListen debug mode and swallows failures.
                iStackControlCallback3.NotifyListenerStateChange(ListenerState, protocolType);
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }

            trace.Exit();
        } // BrokerAgentNotifyListenerStateChange

        public void BrokerAgentNotifySessionEvent(Guid SessionKey, SESSION_EVENT Event, SESSION_EVENT_REASON ReasonCode)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            trace.Log(FunctionTraceLevel.FUNCTION_LOG, "SessionKey: {0} Event: {1} ReasonCode: {2}", SessionKey, Event, ReasonCode);

            if (PorticaService.IsAutoListenDebugModeSelected)
            {
                trace.Log("PicaSvc running in AutoListen debug mode => do nothing");
                trace.Exit();
                return;
            }

            try
            {
                //
                // perform the notify
                //

                IStackControlCallback iStackControlCallback = new StackControlCallback.StackControlCallback();
                // Every session event from the Notify overloads arrives here. The fourth argument
                // is always 0, and a callback failure is logged without reaching the caller.
                iStackControlCallback.NotifySessionEvent(SessionKey, Event, ReasonCode, 0);
            }
            catch (Exception ex)
            {
                trace.Except(ex);
            }

            trace.Exit();
        } // BrokerAgentNotifySessionEvent

        public ValidationResult4 BrokerAgentValidateConnection(ConnectionDetails2 details)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            if (PorticaService.IsAutoListenDebugModeSelected)
            {
                trace.Log("PicaSvc running in AutoListen debug mode => return dummy ValidationResult");
                // The dummy result allows the connection with empty credentials, basic encryption,
                // password credentials and the zero key, so no real validation happens in this
                // mode.
                ValidationResult4 dummyResult = new ValidationResult4
                {
                    Domain = "",
                    EncryptedPassword = new byte[0],
                    EncryptionLevel = ENCRYPTION_LEVEL.ENCRYPTION_LEVEL_BASIC,
                    IsReconnect = 0,
                    LicenseMessage = "",
                    LicenseMessageTitle = "",
                    ValidateResult = VALIDATE_RESULT.ALLOW,
                    RdsCal = new byte[0],
                    SessionKey = ZeroGuid,
                    UserName = "",
                    CredentialsType = "Password"
                };

                trace.Exit();
                return dummyResult;
            }

            ValidationResult4 result = new ValidationResult4();
            result.Domain = "";
            result.EncryptedPassword = new byte[0];
            result.IsReconnect = 0;
            result.RdsCal = null;
            result.SessionKey = new Guid();
            result.UserName = "";

            try
            {
                IStackControlCallback7 iStackControlCallback7 = (IStackControlCallback7)new StackControlCallback.StackControlCallback();
                // The callback's result replaces the defaults set above as a whole, so those
                // defaults never reach the caller.
                result = iStackControlCallback7.ValidateConnection5(details);

                // DENIED and DENIED_UNLICENSED both raise E_CONNECTION_DENIED and differ only in
                // the message. Every other ValidateResult is returned to the caller as is.
                if (result.ValidateResult == VALIDATE_RESULT.DENIED)
                {
                    throw new COMException("ValidateConnection: Hash exchange failed", E_CONNECTION_DENIED);
                }
                else if (result.ValidateResult == VALIDATE_RESULT.DENIED_UNLICENSED)
                {
                    throw new COMException("ValidateConnection: Out of licenses", E_CONNECTION_DENIED);
                }
            }
            catch (Exception ex)
            {
                // There is no finally block, so trace.Exit is called here before "throw" rethrows
                // the original exception with its stack, including the denial raised above.
                trace.Except(ex);
                trace.Exit();
                throw;
            }

            trace.Exit();

            return result;
        } // BrokerAgentValidateConnection

        public void BrokerAgentNotifyServiceShutdown()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Shutdown notice is accepted and only logged. No state changes.
            trace.Log("Service shutdown is a NOP for Broker Agent => do nothing");
            trace.Exit();
        } // BrokerAgentNotifyServiceShutDown

        public AppLaunchInfo2 BrokerAgentGetAppLaunchInfo2(String BrowserName)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            trace.Log(FunctionTraceLevel.FUNCTION_LOG, "BrowserName: {0}", BrowserName);

            if (PorticaService.IsAutoListenDebugModeSelected)
            {
                // In CWSVDATester AS2PICA tester auto listen mode, we can't have the StackControlCallback active, so we will fake the AppLaunchInfo
                trace.Log("PicaSvc running in AutoListen debug mode => return default AppLaunchInfo2");
                trace.Exit();
                return (new AppLaunchInfo2());
            }

            AppLaunchInfo2 appInfo;

            try
            {
                IStackControlCallback2 iStackControlCallback2 = (IStackControlCallback2)new StackControlCallback.StackControlCallback();
                // Unlike BrokerAgentGetAppLaunchInfo, there is no fallback here: a failure,
                // including a failed cast to IStackControlCallback2, is logged and rethrown to the
                // caller.
                appInfo = iStackControlCallback2.GetAppLaunchInfo2(BrowserName);
            }
            catch (Exception ex)
            {
                trace.Except(ex);
                trace.Exit();
                throw;
            }

            trace.Exit();

            return appInfo;
        } // BrokerAgentGetAppLaunchInfo2
    }
}
