/*
 * Shows a SAS warning to a local user while a remote session owns the machine, checks a user's
 * membership in a group whose SID is stored in the registry, and reports connection and session
 * statistics through the CEIP provider. The SAS methods share _SasWarningIssued, _LastSasWarning
 * and _lockSasWarning. HandleSasNotification raises the warning on a first notification and forces
 * a takeover on a later one, while StopSasWarning and CleanupSasWarning tear the warning down. The
 * CEIP methods work in pairs guarded by flags: a connect or session-start call must set its flag
 * before the matching disconnect or terminate call logs anything, and each end call clears it.
 * Client data is always read while holding the locked IcaSession item.
 */
#region using
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;
using Obrotro.Portica.ICA;
using Obrotro.Utils.Diagnostics;
using Obrotro.Portica.Base;
using Obrotro.GalretiaCeip;
#endregion

namespace Obrotro.Portica
{
    abstract partial class WinBaseFsm : FsmActiveFsm, IDisposable
    {
        #region Helper methods

        /// <summary>
        /// Returns true only when the token's user is in the group named by the GroupSid string
        /// value. A zero handle throws ArgumentException before the try block, so the caller sees
        /// that exception. A missing key, a missing value or a value that is not REG_SZ yields
        /// false with an error log. A malformed SID string throws inside the try and also yields
        /// false.
        /// </summary>
        protected bool IsUserPartOfDirectAccessUsersGroup(IntPtr userTokenHandle)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            if (userTokenHandle == IntPtr.Zero)
            {
                throw new System.ArgumentException("userTokenHandle == IntPtr.Zero");
            }
            bool result = false;
            try
            {
                // An empty string stands for "no usable SID found" and selects the error branch
                // below.
                string daGroupSidString = string.Empty;
                using (RegistryKey daGroupKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Obrotro\\PortICA\\DirectAccessUsers"))
                {
                    if (daGroupKey != null)
                    {
                        object value = daGroupKey.GetValue("GroupSid");
                        // The kind check rejects values such as REG_EXPAND_SZ or REG_DWORD even
                        // when they exist, so only a plain string is accepted.
                        if ((value != null) && (daGroupKey.GetValueKind("GroupSid") == RegistryValueKind.String))
                        {
                            daGroupSidString = (string)value;
                        }
                    }
                }
                if (daGroupSidString != string.Empty)
                {
                    // The identity is built from the caller's token and disposed as soon as the
                    // role check finishes; the handle itself is not closed here.
                    using (WindowsIdentity _windowsIdentity = new WindowsIdentity(userTokenHandle))
                    {
                        WindowsPrincipal principal = new WindowsPrincipal(_windowsIdentity);
                        // IsInRole with a SecurityIdentifier compares against the groups carried
                        // in the token, so the result reflects the token's group list rather than
                        // a fresh directory lookup.
                        result = principal.IsInRole(new SecurityIdentifier(daGroupSidString));
                    }
                }
                else
                {
                    ft.Log(FunctionTraceLevel.Error, "Failed to retrieve REG_SZ registry value [HKLM\\SOFTWARE\\Obrotro\\PortICA\\DirectAccessUsers\\GroupSid]. Does the DirectAccessUsers local security group exists?");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including an invalid SID or a bad token, is logged and reported as
                // "not a member".
                ft.Except(ex);
                result = false;
            }
            ft.Log(FunctionTraceLevel.Info, "IsUserPartOfDirectAccessUsersGroup: {0}", result);
            ft.Exit();
            return result;
        }

        /// <summary>
        /// Runs a small state machine on each SAS notification. With no warning active, it shows
        /// the warning and returns true. A repeat within 10 seconds of that warning is swallowed
        /// and also returns true. A later repeat forces a takeover and returns false. Example:
        /// warning at t=0s; a second SAS at t=4s is ignored; a third at t=12s is 12s after t=0,
        /// because _LastSasWarning is not refreshed by ignored events, so it triggers the takeover.
        /// Returns false when the feature is off or the warning cannot be shown.
        /// </summary>
        protected bool HandleSasNotification()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool bResult = false;

            try
            {
                // With the feature disabled, no state is read or changed and the result stays
                // false.
                if (RemotePc.IsEnabled_SasNotification)
                {
                    // This lock serialises this method with StopSasWarning and CleanupSasWarning,
                    // so the flag, the timestamp and the timer change together.
                    lock (_lockSasWarning)
                    {
                        // First time, issue the warning
                        if (Interlocked.Read(ref _SasWarningIssued) == 0)
                        {
                            // If there is a win logon hook registered with this service, 
                            // go ahead and display the SAS warning
                            if (Singleton<CommunicationChannelsFacade>.Instance.WinlogonHookIsRegistered(SessionId))
                            {
                                // If the SAS desktop cannot be enabled, the flag stays 0 and the
                                // next notification tries to show the warning again.
                                if (DisplayManager.EnableSasDesktop())
                                {
                                    // Tell hook to fade and secure desktop for SAS
                                    MsgRpcaTakeoverControlReq req = new MsgRpcaTakeoverControlReq(RpcaRequestType.Enable);

                                    // The flag, the timestamp and the timer are all set before the
                                    // hook is told to take over. The 10-second window below is
                                    // measured from this timestamp, in UTC so local clock changes
                                    // do not affect it.
                                    Interlocked.Exchange(ref _SasWarningIssued, 1);
                                    _LastSasWarning = DateTime.UtcNow;
                                    StartSasWarningTimer();

                                    Singleton<CommunicationChannelsFacade>.Instance.WinlogonHookSendMessage(SessionId, req);

                                    // Enable the KeyFilter mode to dismiss the this timout window on any key, from the local user.
                                    Singleton<KVMControl>.Instance.EnableKeyFilter(1);

                                    // The result is true only after the warning was shown and the
                                    // hook was messaged without an exception.
                                    bResult = true;
                                }
                                else
                                {
                                    ft.Log("The display manager failed to enable the SAS display");
                                }
                            }
                            else
                            {
                                ft.Log("WinlogonHook is not registered for this session");
                            }
                        }
                        // If we get a second SAS event within 10 seconds of the first, ignore it.
                        // This is to work around the problem of the CAD code sending 2 close together.
                        else if ((DateTime.UtcNow - _LastSasWarning) < new TimeSpan(0, 0, 10))
                        {
                            ft.Log("Ignoring SAS event for 10 seconds");
                            // Reporting true marks this duplicate as handled even though nothing
                            // changed.
                            bResult = true;
                        }
                        // We should only get the second notification if the user really hit CTRL + ALT + DEL or CTRL + ALT + END
                        else
                        {
                            // This branch leaves bResult false, so the caller sees the takeover as
                            // "warning not shown".
                            ft.Log("Local user will be taking over the PC...");
                            Obrotro.Portica.EventLog.ObrotroProvider.EventWriteEventLocalUserForcedTakeoverPC(Credentials.DomainName + "\\" + Credentials.UserName);
                            // Resetting the flag to 0 lets the next SAS start a fresh warning
                            // cycle.
                            Interlocked.Exchange(ref _SasWarningIssued, 0);

                            // Disable the KeyFilter for the Sas dismissal window.
                            Singleton<KVMControl>.Instance.DisableKeyFilter(1);

                            StopSasTimer();
                            // Teardown runs in the same order as in StopSasWarning: key filter,
                            // timer, then SAS desktop.
                            DisplayManager.DisableSasDesktop();

                            // Registration is checked here because this branch never ran the first
                            // registration check. Without a registered hook, the Disable message
                            // is simply skipped.
                            if (Singleton<CommunicationChannelsFacade>.Instance.WinlogonHookIsRegistered(SessionId))
                            {
                                // Cancel any RDP timeout and fade desktop effects
                                MsgRpcaTakeoverControlReq req = new MsgRpcaTakeoverControlReq(RpcaRequestType.Disable);

                                Singleton<CommunicationChannelsFacade>.Instance.WinlogonHookSendMessage(SessionId, req);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ft.Except(e);
            }
            ft.Exit();
            return bResult;
        }

        /// <summary>
        /// Tears down an active warning the same way StopSasWarning does, except that it sends no
        /// Disable message to the Winlogon hook and returns nothing. When no warning is active, it
        /// does nothing.
        /// </summary>
        protected void CleanupSasWarning()
        {
            try
            {
                if (RemotePc.IsEnabled_SasNotification)
                {
                    // The trace is only entered when the feature is enabled, which is why Exit is
                    // also inside this block.
                    FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

                    lock (_lockSasWarning)
                    {
                        // Checking the flag under the lock makes repeated calls harmless: only the
                        // first call after a warning performs the teardown.
                        if (Interlocked.Read(ref _SasWarningIssued) == 1)
                        {
                            ft.Log("Canceling SAS warning...");
                            Interlocked.Exchange(ref _SasWarningIssued, 0);

                            Singleton<KVMControl>.Instance.DisableKeyFilter(1);
                            StopSasTimer();
                            DisplayManager.DisableSasDesktop();
                        }
                    }
                    ft.Exit();
                }
            }
            catch (Exception e)
            {
                // ft is scoped inside the try, so the catch enters a new trace just to record the
                // exception.
                FunctionTrace.Enter(MethodBase.GetCurrentMethod()).Except(e);
            }
        }

        /// <summary>
        /// Returns true only when a warning was active and has been torn down. It returns false
        /// when the feature is off, when no warning is active, or when an exception occurs.
        /// </summary>
        protected bool StopSasWarning()
        {
            bool bResult = false;
            try
            {
                if (RemotePc.IsEnabled_SasNotification)
                {
                    FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
                    lock (_lockSasWarning)
                    {
                        if (Interlocked.Read(ref _SasWarningIssued) == 1)
                        {
                            ft.Log("Stoping SAS warning...");
                            Interlocked.Exchange(ref _SasWarningIssued, 0);

                            // Disable the KeyFilter for the Sas dismissal window.
                            Singleton<KVMControl>.Instance.DisableKeyFilter(1);

                            StopSasTimer();
                            DisplayManager.DisableSasDesktop();

                            if (Singleton<CommunicationChannelsFacade>.Instance.WinlogonHookIsRegistered(SessionId))
                            {
                                // Cancel any RDP timeout and fade desktop effects
                                MsgRpcaTakeoverControlReq req = new MsgRpcaTakeoverControlReq(RpcaRequestType.Disable);

                                Singleton<CommunicationChannelsFacade>.Instance.WinlogonHookSendMessage(SessionId, req);
                            }
                            // Set after the optional hook message, so a failure in sending that
                            // message leaves the result false even though the local teardown
                            // already ran.
                            bResult = true;
                        }
                    }
                    ft.Exit();
                }
            }
            catch (Exception e)
            {
                FunctionTrace.Enter(MethodBase.GetCurrentMethod()).Except(e);
            }
            return bResult;
        }

        #endregion

        // CEIP Added
        protected void CeipLogConnectEvent(bool bAcrConnection )
        {
            // Logs one connection event grouped by client product id, and records when the
            // connection started for the later duration calculation.
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                int nClientId = 0;
                // The start time is stored in local time before anything can fail, and
                // CeipLogDisconnectEvent subtracts it from the time at disconnect.
                _ConnectionStartTime = DateTime.Now;
                /* Use Product ID as surrogate for client type */
                using( LockedItem<IcaSession> thisSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem() )
                {
                    // Only the product id is copied out; the session lock is released when the
                    // using block ends, before any CEIP call.
                    nClientId = thisSession.Item.ClientConfig.ClientProductId;
                }
                // ACR takes precedence over reconnect, and reconnect takes precedence over a
                // normal connect, so exactly one of the three events is logged.
                if(bAcrConnection)
                {
                    // Log ACR Connection
                    Singleton<CtxCeipProv>.Instance.CeipSetEvent( "HDX Hostcore", "WS", "ACR", CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE ,(int)nClientId );
                }
                else if( _lastIsReconnect )
                {
                    // Log reconnect event
                    Singleton<CtxCeipProv>.Instance.CeipSetEvent( "HDX Hostcore", "WS", "Reconnect", CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE , (int)nClientId );
                }
                else
                {
                    // Log normal connection event
                    Singleton<CtxCeipProv>.Instance.CeipSetEvent( "HDX Hostcore", "WS", "Connect", CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE , (int)nClientId );
                }
                // The flag is set only when the event was logged without an exception, so a failed
                // connect log also suppresses the matching disconnect log.
                _CeipConnectStartEventLogged = true;
            }
            catch (Exception e)
            {
                ft.Except(e);
            }
            ft.Exit();
        }

        /// <summary>
        /// Logs the disconnect, the connection duration, the ICA byte and frame counters and the
        /// session statistics. It only does this after a successful CeipLogConnectEvent, and it
        /// then re-arms that guard.
        /// </summary>
        protected void CeipLogDisconnectEvent()
        {
            if( !_CeipConnectStartEventLogged )
            {
                // Connect event not logged, don't attempt to log a disconnect.
                return;
            }
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                int nClientId = 0;
                // A zeroed status structure is filled by RetrieveConnectionStatus under the
                // session lock.
                PROTOCOLSTATUS icaStatus = new PROTOCOLSTATUS();
                bool bSuccess = false;

                /* Use Product ID as surrogate for client type */
                using( LockedItem<IcaSession> thisSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem() )
                {
                    nClientId = thisSession.Item.ClientConfig.ClientProductId;
                    // The product id and the status are read in one locked section, so they
                    // describe the same session state.
                    bSuccess = thisSession.Item.RetrieveConnectionStatus( ref icaStatus );
                }

                // Log disconnect event
                Singleton<CtxCeipProv>.Instance.CeipSetEvent( "HDX Hostcore", "WS", "Disconnect", CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE , nClientId );

                // Log total connection time
                Singleton<CtxCeipProv>.Instance.CeipSetNumericValue( "HDX Hostcore", "WS", "ConnectionDuration", (ulong)( DateTime.Now - _ConnectionStartTime ).TotalSeconds , CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE , nClientId);
                // The disconnect event and the duration are already logged whether or not the
                // status query worked; only the counters depend on it. The duration is whole
                // seconds, truncated by the ulong cast: for example, 125.7 elapsed seconds is
                // logged as 125.
                if ( !bSuccess )
                {
                    ft.Log(FunctionTraceLevel.Error, "Failed to query ICA connection status.");
                }
                else
                {
                    // The counters are copied straight from the status structure's output and
                    // input halves, under names that say which direction they belong to.
                    Singleton<CtxCeipProv>.Instance.CeipSetNumericValue( "HDX Hostcore", "WS", "WdBytes(output)", icaStatus.Output.WdBytes , CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE , nClientId);
                    Singleton<CtxCeipProv>.Instance.CeipSetNumericValue( "HDX Hostcore", "WS", "WdFrames(output)", icaStatus.Output.WdFrames , CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE , nClientId);
                    Singleton<CtxCeipProv>.Instance.CeipSetNumericValue( "HDX Hostcore", "WS", "CompressedBytes(output)", icaStatus.Output.CompressedBytes , CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE , nClientId);
                    Singleton<CtxCeipProv>.Instance.CeipSetNumericValue( "HDX Hostcore", "WS", "WdBytes(input)", icaStatus.Input.WdBytes , CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE , nClientId);
                    Singleton<CtxCeipProv>.Instance.CeipSetNumericValue( "HDX Hostcore", "WS", "WdFrames(input)", icaStatus.Input.WdFrames , CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE , nClientId);
                    Singleton<CtxCeipProv>.Instance.CeipSetNumericValue( "HDX Hostcore", "WS", "CompressedBytes(input)", icaStatus.Input.CompressedBytes , CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE , nClientId);
                }

                // The session statistics are logged under the same product id used for the
                // disconnect event.
                CeipLogSessionStatistics( nClientId);
                // The flag is cleared only after every step succeeds. An exception leaves it set,
                // so a later call would log the disconnect again.
                _CeipConnectStartEventLogged = false;

            }
            catch (Exception e)
            {
                ft.Except(e);
            }
            ft.Exit();
        }

        /// <summary>
        /// Queries per-session data through the 32-bit or 64-bit native entry points and logs
        /// average latency and the receive and send bandwidth, keyed by SessionKey. Nothing is
        /// logged if opening the handle or fetching the data returns a nonzero code.
        /// </summary>
        public void CeipLogSessionStatistics( int ClientProductId )
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                int iRc = 0;
                ft.Log(FunctionTraceLevel.Verbose, "ClientId {0}.", ClientProductId);

                // MaxCount is 4 and sizes the per-VC output buffer.
                uint MaxCount = 2 * 2;  // Number of elements.  2 allowed VCs, 2 elements each ( input and output )

                // A template element carrying version 2 is written into every VC slot before the
                // call.
                CtxSmcSessionVcDataV2 smcObjElem = new CtxSmcSessionVcDataV2( 2 );
                // With the layout below, each VC element is 56 bytes, so this buffer is 56 × 4 =
                // 224 bytes.
                IntPtr vcDataBuffer = Marshal.AllocHGlobal((int)(CtxSmcSessionVcDataV2.SizeOf *MaxCount));
                IntPtr vcTmpBuffer = vcDataBuffer;
                // Each pass copies the template into the next slot and advances the pointer by one
                // element size, filling all four slots.
                for( int i = 0; i < MaxCount; ++i )
                {
                    Marshal.StructureToPtr(smcObjElem, vcTmpBuffer, true);
                    ft.Log(FunctionTraceLevel.Verbose, "vcmemoryptr {0}.", vcDataBuffer);
                    vcTmpBuffer = (IntPtr)( (long)vcTmpBuffer + CtxSmcSessionVcDataV2.SizeOf );
                }

                CtxSmcSessionDataV2 sessDataObj = new CtxSmcSessionDataV2(2 );
                // Each session structure is 84 bytes (21 UInt32 fields), so this buffer is 84 × 4
                // = 336 bytes, filled with four version-2 templates.
                IntPtr vcSessionBuffer = Marshal.AllocHGlobal((int)(CtxSmcSessionDataV2.SizeOf) * 4);
                IntPtr tmpBuffer = vcSessionBuffer;
                for( int i = 0; i < 4; ++i  )
                {
                    Marshal.StructureToPtr(sessDataObj, tmpBuffer, true);
                    tmpBuffer = (IntPtr)( (long)tmpBuffer + CtxSmcSessionDataV2.SizeOf);
                }

                IntPtr SmcHandle;
                // nCountVc is passed by reference: it starts as the capacity (4), and the native
                // call can change it.
                uint nCountVc = MaxCount;
                // An IntPtr.Size of 8 means a 64-bit process, which selects the 64-bit entry
                // points; any other size uses the 32-bit ones.
                if( IntPtr.Size == 8 )
                {
                    // iRc first holds the open result. A nonzero value skips both the data query
                    // and the close, and carries through to the check below.
                    if( 0 == (iRc = CtxSmcOpenSessionHandle64( (uint)SessionId, out SmcHandle )) )
                    {
                        ft.Log(FunctionTraceLevel.Verbose, "Open Smc handle.");
                        iRc = CtxSmcGetSessionDataV2_64(  SmcHandle, CtxSmcSessionDataV2.SizeOf * 4, vcSessionBuffer,
                            CtxSmcSessionVcDataV2.SizeOf*MaxCount, vcDataBuffer, ref nCountVc );
                        // The handle is closed right after the query, whatever the query returned.
                        CtxSmcCloseSessionHandle64( SmcHandle );
                    }
                }
                else
                {
                    if( 0 == (iRc = CtxSmcOpenSessionHandle32( (uint)SessionId , out SmcHandle)) )
                    {
                        ft.Log(FunctionTraceLevel.Verbose, "Open Smc handle.");
                        iRc = CtxSmcGetSessionDataV2_32(  SmcHandle, CtxSmcSessionDataV2.SizeOf*4, vcSessionBuffer,
                            CtxSmcSessionVcDataV2.SizeOf*MaxCount, vcDataBuffer, ref nCountVc );
                        CtxSmcCloseSessionHandle32( SmcHandle );
                    }
                }
                if( iRc == 0 )
                {
                    ft.Log(FunctionTraceLevel.Verbose, "Ceip list.");
                    // Only the first session structure in the buffer is read back and logged.
                    sessDataObj = (CtxSmcSessionDataV2)Marshal.PtrToStructure(vcSessionBuffer, typeof(CtxSmcSessionDataV2));
                    // These values use the "HDXHC_WS" category with the session key as the
                    // sub-key, unlike the connect and disconnect events above.
                    Singleton<CtxCeipProv>.Instance.CeipSetNumericValue("HDXHC_WS", SessionKey.ToString(), "Average Latency", sessDataObj.AverageClientLatency , CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE , ClientProductId);
                    Singleton<CtxCeipProv>.Instance.CeipSetNumericValue("HDXHC_WS", SessionKey.ToString(), "Bandwidth (Rx)", sessDataObj.BandwidthReceivedBitsPerSecond , CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE , ClientProductId);
                    Singleton<CtxCeipProv>.Instance.CeipSetNumericValue("HDXHC_WS", SessionKey.ToString(), "Bandwidth (Tx)", sessDataObj.BandwidthSentBitsPerSecond , CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE , ClientProductId);
                }
            }
            catch( Exception e )
            {
                ft.Except(e);
            }
        }

        protected void CeipLogConnectionState()
        {
            // Logs which transport the connection uses and, if a proxy is configured, which proxy
            // kind, based on the stack's network configuration.
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                int nClientId = 0;
                bool bSuccess = false;
                NETWORKCONFIG2W networkConfig = new NETWORKCONFIG2W();

                /* Use Product ID as surrogate for client type */
                using( LockedItem<IcaSession> thisSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem() )
                {
                    nClientId = thisSession.Item.ClientConfig.ClientProductId;
                    bSuccess = thisSession.Item.RetrieveStackNetworkConfig( ref networkConfig );
                }

                if ( !bSuccess )
                {
                    // A failed configuration query logs only an error; no transport or proxy value
                    // is reported.
                    ft.Log(FunctionTraceLevel.Error, "Failed to query ICA network config.");
                }
                else
                {
                    // The else-if chain logs at most one transport event, with SSL first, then
                    // HTML5, then CGP. When none is in use, nothing is logged.
                    if ( networkConfig.SslConfig.bSslInUse != 0 )
                    {
                        Singleton<CtxCeipProv>.Instance.CeipSetEvent( "HDX Hostcore", "WS", "SSL", CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE , nClientId );
                    }
                    else if ( networkConfig.Html5Config.bHtml5InUse != 0 )
                    {
                        Singleton<CtxCeipProv>.Instance.CeipSetEvent( "HDX Hostcore", "WS", "HTML5", CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE , nClientId );
                    }
                    else if ( networkConfig.CgpConfig.bCgpInUse != 0 )
                    {
                        Singleton<CtxCeipProv>.Instance.CeipSetEvent( "HDX Hostcore", "WS", "CGP", CEIP_GROUPING.CEIP_GROUP_BY_CLIENT_TYPE , nClientId );
                    }

                    // A ProxyType of 0 means no proxy value is logged at all.
                    if ( networkConfig.ProxyConfig.ProxyType != 0 )
                    {
                        // Protocol 6 is TCP in IP protocol numbering; any other value picks the
                        // UDP variant of the SOCKS5 strings.
                        bool bTcp = ( networkConfig.ProxyConfig.Protocol == 6 );
                        // A proxy type not listed in these cases falls through without logging
                        // anything.
                        switch ( networkConfig.ProxyConfig.ProxyType )
                        {
                            case RDVZPROXYTYPE.PROXY_DIRECT:
                                // Proxy values are strings with no grouping and a group id of 0,
                                // so they are not tied to the client product id.
                                Singleton<CtxCeipProv>.Instance.CeipSetStringValue( HDXHC_RZV, _sessionKey.ToString(), "Proxy", CEIP_PROXY_POLICY_DIRECT, CEIP_GROUPING.CEIP_GROUP_UNDEFINED, 0 );
                                break;
                            case RDVZPROXYTYPE.PROXY_HTTP:
                                Singleton<CtxCeipProv>.Instance.CeipSetStringValue( HDXHC_RZV, _sessionKey.ToString(), "Proxy", CEIP_PROXY_POLICY_HTTP, CEIP_GROUPING.CEIP_GROUP_UNDEFINED, 0 );
                                break;
                            case RDVZPROXYTYPE.PROXY_SOCKS5:
                                Singleton<CtxCeipProv>.Instance.CeipSetStringValue( HDXHC_RZV, _sessionKey.ToString(), "Proxy", bTcp ? CEIP_PROXY_POLICY_SOCKS5_TCP : CEIP_PROXY_POLICY_SOCKS5_UDP, CEIP_GROUPING.CEIP_GROUP_UNDEFINED, 0 );
                                break;
                            case RDVZPROXYTYPE.PAC_DIRECT:
                                Singleton<CtxCeipProv>.Instance.CeipSetStringValue( HDXHC_RZV, _sessionKey.ToString(), "Proxy", CEIP_PROXY_PAC_DIRECT, CEIP_GROUPING.CEIP_GROUP_UNDEFINED, 0 );
                                break;
                            case RDVZPROXYTYPE.PAC_HTTP:
                                Singleton<CtxCeipProv>.Instance.CeipSetStringValue( HDXHC_RZV, _sessionKey.ToString(), "Proxy", CEIP_PROXY_PAC_HTTP, CEIP_GROUPING.CEIP_GROUP_UNDEFINED, 0 );
                                break;
                            case RDVZPROXYTYPE.PAC_SOCKS5:
                                Singleton<CtxCeipProv>.Instance.CeipSetStringValue( HDXHC_RZV, _sessionKey.ToString(), "Proxy", bTcp ? CEIP_PROXY_PAC_SOCKS5_TCP : CEIP_PROXY_PAC_SOCKS5_UDP, CEIP_GROUPING.CEIP_GROUP_UNDEFINED, 0 );
                                break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ft.Except(e);
            }
            ft.Exit();
        }

        protected void CeipLogReceiverVersion(bool bAcrConnection)
        {
            string clientVersion = string.Empty;
            // ACR connections and reconnects return before any trace or session access.
            if( bAcrConnection || _lastIsReconnect )
            {
                // Only log the client version for new connections.
                return;
            }
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                using( LockedItem<IcaSession> thisSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem() )
                {
                    // Only the version string is copied under the session lock; the CEIP call
                    // happens after the lock is released.
                    clientVersion = thisSession.Item.ClientConfig.ClientVersion;
                }
                // The session key is used as the value name, with "ClientVersion" as the category
                // and an empty sub-category.
                Singleton<CtxCeipProv>.Instance.CeipSetStringValue( "ClientVersion", "", SessionKey.ToString(), clientVersion, CEIP_GROUPING.CEIP_GROUP_UNDEFINED, 0 );
            }
            catch (Exception e)
            {
                ft.Except(e);
            }
            ft.Exit();
        }

        protected void CeipLogSessionStartEvent(bool bAcrConnection)
        {
            if( bAcrConnection || _lastIsReconnect )
            {
                // Only log the session start for new connections.
                return;
            }
            // Pairs with CeipLogSessionTerminateEvent through _CeipSessionStartEventLogged and
            // _SessionStartTime.
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                // The session start time is set only for new sessions, so a reconnect keeps the
                // original start and the later duration covers the whole session.
                _SessionStartTime = DateTime.Now;
                Singleton<CtxCeipProv>.Instance.CeipSetEvent( "HDX Hostcore", "WS", "SessionStart", CEIP_GROUPING.CEIP_GROUP_UNDEFINED, 0 );
                // The flag is set only after the event call succeeds, so a failure here also
                // suppresses the terminate log.
                _CeipSessionStartEventLogged = true;
            }
            catch (Exception e)
            {
                ft.Except(e);
            }
            ft.Exit();
        }

        /// <summary>
        /// Logs the terminate event and the session duration in whole seconds, but only after a
        /// logged session start, and then clears the guard.
        /// </summary>
        protected void CeipLogSessionTerminateEvent()
        {
            if( !_CeipSessionStartEventLogged )
            {
                // Session start event not logged, don't attempt to log a terminate.
                return;
            }
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            try
            {
                // Duration example: a session started at 10:00:00 and terminated at 10:30:05.9 is
                // logged as 1805 seconds.
                Singleton<CtxCeipProv>.Instance.CeipSetEvent( "HDX Hostcore", "WS", "SessionTerminate", CEIP_GROUPING.CEIP_GROUP_UNDEFINED, 0 );

                // Log total session time
                Singleton<CtxCeipProv>.Instance.CeipSetNumericValue( "HDX Hostcore", "WS", "SessionDuration", (ulong)( DateTime.Now - _SessionStartTime ).TotalSeconds, CEIP_GROUPING.CEIP_GROUP_UNDEFINED, 0 );
                // As with the disconnect path, an exception before this line leaves the flag set.
                _CeipSessionStartEventLogged = false;
            }
            catch (Exception e)
            {
                ft.Except(e);
            }
            ft.Exit();
        }

        /// <summary>
        /// Native layout for one per-VC record. Sequential layout with 4-byte fields gives 8 + 16 +
        /// 32 = 56 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct CtxSmcSessionVcDataV2
        {
            public       UInt32 VersionNumber;
            public       UInt32 idVC;
            /// <summary>
            /// ByValTStr with a Unicode charset embeds 8 UTF-16 characters (16 bytes) inline; the
            /// marshaller null-terminates, so at most 7 characters survive.
            /// </summary>
            [MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 8)]public string rgwchName;
            public       UInt32 QosLevel;
            public       UInt32 PreReducerBitsPerSecond;
            public       UInt32 BandwidthSentPostCompressionEstimate;
            public       UInt32 BytesSentTotal;
            public       UInt32 PostExpanderBitsPerSecond;
            public       UInt32 BandwidthReceivedPreExpansionEstimate;
            public       UInt32 BytesReceivedTotal;
            public       UInt32 BandwidthLimitKBitsPerSecond;

            /// <summary>
            /// Construct
            /// </summary>
            internal CtxSmcSessionVcDataV2(UInt32 dllVersion )
            {
                 // The version comes from the caller; CeipLogSessionStatistics passes 2.
                 VersionNumber = dllVersion;
                 idVC = 0;
                 PreReducerBitsPerSecond = 0;
                 PostExpanderBitsPerSecond = 0;
                 BandwidthSentPostCompressionEstimate = 0;
                 BandwidthReceivedPreExpansionEstimate = 0;
                 BytesSentTotal = 0;
                 BytesReceivedTotal = 0;
                 rgwchName = "";
                 // QosLevel starts at 1 while every other numeric field starts at 0.
                 QosLevel = 1;
                 BandwidthLimitKBitsPerSecond = 0;
     	    }

            /// <summary>
            /// Size of the structure in bytes
            /// </summary>
            public static UInt32 SizeOf { get { return (UInt32)Marshal.SizeOf(typeof(CtxSmcSessionVcDataV2)); } }

        }

        /// <summary>
        /// Native layout for one per-session record: 21 UInt32 fields laid out sequentially, 84
        /// bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CtxSmcSessionDataV2
        {
            public       UInt32 VersionNumber;
            public       UInt32 QosLevel;
            public       UInt32 BandwidthSentBitsPerSecond;
            public       UInt32 BytesSentPreCompression;
            public       UInt32 BytesSentPostCompression;
            public       UInt32 BandwidthReceivedBitsPerSecond;
            public       UInt32 BytesReceivedPreExpansion;
            public       UInt32 BytesReceivedPostExpansion;
            public       UInt32 CompressionNumeratorSent;
            public       UInt32 CompressionDenominatorSent;
            public       UInt32 CompressionNumeratorReceived;
            public       UInt32 CompressionDenominatorReceived;         
            public       UInt32 LastClientLatency;
            public       UInt32 AverageClientLatency;
            public       UInt32 RoundTripDeviation;
            public       UInt32 LastUpdateTime;
            public       UInt32 SessionBandwidthLimitKBitsPerSecond;
            public       UInt32 OutputSpeedInBitsPerSecond;
            public       UInt32 InputSpeedInBitsPerSecond;
            public       UInt32 IsConnectionActive;
            public       UInt32 IsPrimaryStream;

            /// <summary>
            /// Construct
            /// </summary>
            internal CtxSmcSessionDataV2(UInt32 dllVersion )
            {
                // VersionNumber is always set to 2 here, and no field takes its value from the
                // constructor argument.
                VersionNumber = 2;
                QosLevel = 0;
                BandwidthSentBitsPerSecond = 0;
                BytesSentPreCompression = 0;
                BytesSentPostCompression = 0;
                BandwidthReceivedBitsPerSecond = 0;
                BytesReceivedPreExpansion = 0;
                BytesReceivedPostExpansion = 0;
                CompressionNumeratorSent = 0;
                CompressionDenominatorSent = 0;
                CompressionNumeratorReceived = 0;
                CompressionDenominatorReceived = 0;

                LastClientLatency = 0;
                AverageClientLatency = 0;
                RoundTripDeviation = 0;
                LastUpdateTime = 0;
                SessionBandwidthLimitKBitsPerSecond = 0;
                OutputSpeedInBitsPerSecond = 0;
                InputSpeedInBitsPerSecond = 0;
                IsConnectionActive = 0;
                IsPrimaryStream = 0;
            }

            /// <summary>
            /// Size of the structure in bytes
            /// </summary>
            public static UInt32 SizeOf { get { return (UInt32)Marshal.SizeOf(typeof(CtxSmcSessionDataV2)); } }

        }

        #region Enums and Delegates
        /// <summary>
        /// The transaction id string is marshalled as a BSTR when this delegate crosses into native
        /// code.
        /// </summary>
        protected delegate int EvaluatePoliciesDelegate(int flags, IntPtr userTokenHandle, int SessionId, [MarshalAs( UnmanagedType.BStr)]string  TransactionId );

        /// <summary>
        /// The flags combine bitwise: All is 0x07 and AllWithoutLockWorkstation is 0x05, which
        /// drops only IssueLockWorkstation (0x02).
        /// </summary>
        [FlagsAttribute]public enum EndSessionCaps
        {
            StopStackMgr = 0x01,
            IssueLockWorkstation = 0x02,
            ProcessAcr = 0x04,
            All = StopStackMgr | IssueLockWorkstation | ProcessAcr,
            AllWithoutLockWorkstation = StopStackMgr | ProcessAcr
        }

        /// <summary>
        /// Value indicating encryption level.
        /// </summary>
        public enum ClientEL
        {
            /// <summary>
            /// The values are not contiguous: the basic levels are 1 and 2, and the RC5 and
            /// transport levels step by 10 from 10 to 50, so code that compares these values relies
            /// on that order.
            /// </summary>
            CRYPT_LEVEL_NONE = 0,
            CRYPT_LEVEL_BASIC_NONE = 1,
            CRYPT_LEVEL_BASIC_BASIC = 2,
            CRYPT_LEVEL_RC5_0 = 10,
            CRYPT_LEVEL_RC5_40 = 20,
            CRYPT_LEVEL_RC5_56 = 30,
            CRYPT_LEVEL_RC5_128 = 40,
            CRYPT_LEVEL_TRANSPORT = 50
        };

        /// <summary>
        /// Result of client credential logon user result.
        /// </summary>
        protected enum ClientCredentialsLogonUserStatus
        {
            /// <summary>
            /// No logon attempt yet.
            /// </summary>
            NotCalled = 0,
            /// <summary>
            /// Logon succeeded
            /// </summary>
            CallLogonUserSucceeded = 1,
            /// <summary>
            /// Logon failed
            /// </summary>
            CallLogonUserFailed = 2
        }

        protected enum DisconnectTimerPolicy
		{
			Session = 0,
			RemotePC = 1
		}
        #endregion

    }
}
