/*
 * Runs an ICA listener. CreateListener opens a listener connection, opens a stack on it, arms that
 * stack with a wait address and an endpoint, and then queues AcceptConnectionsThreadProc on
 * CustomThreadPool. That worker blocks in WaitForIncomingConnection, and for each connection it
 * either passes the config and endpoint to the accept callback or accepts and closes the
 * connection itself. When a wait fails, the worker calls the abort callback and leaves its loop.
 * CancelListen cancels the pending wait from another thread, and disposal closes the stack before
 * its connection. _lock serializes creation, cancellation, closing and the public property reads.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Reflection;

using Obrotro.Utils.Kernel32;
using Obrotro.Utils.Diagnostics;
using Obrotro.Portica.Base;
using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.Portica.ICA
{
    internal class IcaListener : SafeDispose
    {
        private readonly object _lock = new object();

        public enum IcaListenerState
        {
            Closed, // Listener has yet created and has no handle
            Created, // Created but not accepting connections
            Idle, // Created and accepting connections, but currently not waiting for a connection
            Listening, // Created, accepting connections, and actively waiting for a connection
            HdxDirect, // Created as HDX Direct and listening for connections on TCP 1494
        }

        /// <summary>
        /// Moves Closed to Created in CreateListener, then to Listening or HdxDirect when the
        /// worker starts, then back to Closed when a non-HDX worker loop ends.
        /// </summary>
        private IcaListenerState _state = IcaListenerState.Closed;

        private bool _IsHdxDirectListener = false;
        public bool IsHdxDirectListener
        {
            get { lock (_lock) { return _IsHdxDirectListener; } }
            set { lock (_lock) { _IsHdxDirectListener = value; } }
        }

        /// <summary>
        /// When true, the worker accepts each incoming connection on a temporary stack and drops it
        /// instead of calling the accept callback.
        /// </summary>
        private bool _AcceptCloseConnection = false;

        private ProcessAcceptedConnnectionDelegate _ProcessAcceptedConnnectionDelegate = null;
        private WaitConnectionAbortDelegate _WaitConnectionAbortDelegate = null;

        private IntPtr _ConnectionHandle = IntPtr.Zero;
        private IntPtr _StackHandle = IntPtr.Zero;
        /// <summary>
        /// Copy of the caller's configuration; it is armed on the stack by CreateListenEndpoint,
        /// read by StackPort and GetFirstPortNumber, and handed to both callbacks.
        /// </summary>
        private WSCONFIGW _config;
        private ICA_ENDPOINT _endpoint;
        /// <summary>
        /// Starts at 244 for each CreateListenEndpoint and is replaced by the length reported by
        /// each successful wait; that value goes to the callbacks and to the next wait.
        /// </summary>
        private uint _endpointLength;
        private ICA_STACK_ADDRESS _stackAddress;

        private EventWaitHandle _IcaListenerStartEvent = null;

        public IcaListener()
        {
            _state = IcaListenerState.Closed;
            // The address buffer must exist before SetupStackWaitAddress clears it in place and
            // before StackAddressType reads byte 0.
            _stackAddress.Address = new byte[128];
        }

        public IcaListenerState State
        {
            get { lock (_lock) { return _state; } }
        }

        public IntPtr IcaListenerStackHandle
        {
            get { lock (_lock) { return _StackHandle; } }
        }

        public ICA_STACK_ADDRESS StackAddress
        {
            get { lock (_lock) { return _stackAddress; } }
        }

        public AddressFamily StackAddressType
        {
            // Byte 0 of the stack address is interpreted as the address family; it stays 0 after
            // the buffer is cleared in SetupStackWaitAddress.
            get { lock (_lock) { return (AddressFamily)_stackAddress.Address[0]; } }
        }

        public uint StackPort
        {
            get { lock (_lock) { return _config.Pd[0].Create.PortNumber; } }
        }

        public uint GetFirstPortNumber()
        {
            var ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            uint port = 0;

            // Any exception while reading the first PD's port is logged and yields 0; StackPort
            // performs the same read without this guard.
            try
            {
                port = _config.Pd[0].Create.PortNumber;
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }

            ft.Exit( "Result: {0}", port);
            return port;
        }

        // Create an ICA listener
        //
        // Note: CreateHdxDirectListener does not pass IcaListenerStartEvent or AcceptCloseConnection
        //
        public bool CreateListener(WSCONFIGW config, ProcessAcceptedConnnectionDelegate ProcessAcceptedConnectionCallback,
            EventWaitHandle IcaListenerStartEvent, bool AcceptCloseConnection)
        {
            return CreateListener(config, ProcessAcceptedConnectionCallback, IcaListenerStartEvent, AcceptCloseConnection, null);
        }
        /// <summary>
        /// IsHdxDirectListener must already be true. It marks the endpoint as a STUN endpoint and
        /// keeps the worker out of its accept loop, which would otherwise invoke the null accept
        /// callback.
        /// </summary>
        public bool CreateHdxDirectListener(WSCONFIGW config)
        {
            var ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            var ret = CreateListener(config, null, null, false, null);
            ft.Exit();
            return ret;
        }
        // 
        // Create an ICA listener
        //
        public bool CreateListener(WSCONFIGW config, ProcessAcceptedConnnectionDelegate ProcessAcceptedConnectionCallback,
            EventWaitHandle IcaListenerStartEvent, bool AcceptCloseConnection, WaitConnectionAbortDelegate WaitConnectionAbortCallback)
        {
            var ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool bReturn = false;
            lock (_lock)
            {
                // create port connection
                CreateConnection();

                // verify handle
                if (_ConnectionHandle == IntPtr.Zero)
                {
                    ft.Log("CreateConnectin failed");
                    return false;
                }

                // create stack
                CreateStack();

                // verify stack
                if (this._StackHandle == IntPtr.Zero)
                {
                    // Only the connection was opened at this point, so it is the only handle
                    // released before returning.
                    Pica.CloseConnection(this._ConnectionHandle);
                    this._ConnectionHandle = IntPtr.Zero;
                    ft.Log("CreateStack failed");
                    return false;
                }

                // Config and callbacks are stored before arming, because CreateListenEndpoint
                // passes _config by reference and the worker reads the callbacks as soon as it
                // runs.
                _config = config;
                _ProcessAcceptedConnnectionDelegate = ProcessAcceptedConnectionCallback;
                _AcceptCloseConnection = AcceptCloseConnection;
                _IcaListenerStartEvent = IcaListenerStartEvent;
                _WaitConnectionAbortDelegate = WaitConnectionAbortCallback;
                bReturn = this.CreateListenEndpoint();

                if (bReturn)
                {
                    ft.Log("Listener Created");
                    _state = IcaListenerState.Created;
                    // Queued only after state is Created and while _lock is still held, so the
                    // worker's first locked state update waits until this method leaves the lock.
                    CustomThreadPool.Instance.QueueUserWorkItem((WaitCallback)AcceptConnectionsThreadProc);
                }
                else
                {
                    // close stack w/o connection
                    Pica.StackConnectionClose(this._StackHandle);
                    Pica.CloseStack(this._StackHandle);
                    this._StackHandle = IntPtr.Zero;

                    Pica.CloseConnection(this._ConnectionHandle);
                    this._ConnectionHandle = IntPtr.Zero;
                    ft.Log(FunctionTraceLevel.ERROR, "Create Listener failed");
                }
            }

            ft.Exit("bReturn={0}, listenerStackHandle: {1}", bReturn, _StackHandle);

            return bReturn;
        }
        private void CreateConnection()
        {
            var ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            ConnectionType portType = ConnectionType.ICA_LISTENER;

            uint status = Pica.OpenConnection(out _ConnectionHandle, portType);
            if (status != 0 /* ERROR_SUCCESS*/)
            {
                // The out parameter may have been written before the failure, so it is reset to
                // make zero the single failure marker that CreateListener tests.
                _ConnectionHandle = IntPtr.Zero;
                ft.Log("Status:{0:x}", status);
            }

            ft.Exit();
        }

        private void CreateStack()
        {
            var ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            uint status = Pica.OpenStack(this._ConnectionHandle, out this._StackHandle);
            if (status != 0/* ERROR_SUCCESS*/)
            {
                ft.Log(FunctionTraceLevel.ERROR, "Status:{0}", status);
                // Reset to zero for the same reason, since CreateListener treats a zero stack
                // handle as failure and closes only the connection.
                _StackHandle = IntPtr.Zero;
            }

            ft.Exit();
            return;
        }

        private bool CreateListenEndpoint()
        {
            var ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // The wait address is rebuilt on every arming; with both policy flags false this
            // clears all 128 bytes.
            SetupStackWaitAddress(ref this._stackAddress);
            _endpoint = new ICA_ENDPOINT();
            _endpoint.RemoteAddress = new ICA_STACK_ADDRESS();
            _endpointLength = 244;
            bool bReturn = false;

            if (IsHdxDirectListener)
            {
                _endpoint.isStunEndpoint = true;
            }
            else
            {
                _endpoint.isStunEndpoint = false;
            }

            // Arms the stack with the config, the wait address and the endpoint; the returned
            // length is ignored here, and WaitForIncomingConnection later fills in the endpoint.
            uint status = Pica.StackConnectionWait1(this._StackHandle, ref this._config, ref this._stackAddress,
                ref this._endpoint, this._endpointLength, out var returnLength);

            if (status == 0 /*ERROR_SUCCESSFUL*/)
                bReturn = true;


            ft.Exit("bReturn={0}", bReturn);

            return bReturn;

        }

        public bool WaitForIncomingConnection()
        {
            var ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool bReturn = false;

            // Blocks until a connection arrives or the wait ends with an error. It runs outside
            // _lock, because holding the lock here would stall CancelListen, Close and every
            // locked property until the wait returned.
            uint status = Pica.StackConnectionWait2(this._StackHandle, ref this._endpoint, 
                this._endpointLength, out var returnLength);


            if (status == 0)
            {
                // The accept callback receives this length, so it must reflect what the stack
                // actually wrote into _endpoint.
                this._endpointLength = returnLength;
                bReturn = true;
            }
            ft.Exit("bReturn={0}", bReturn);

            return bReturn;

        }

        /// <summary>
        /// Cancels an async listen IOCTL. Expects ICA_STACK_COMMAND_LISTEN| ICA_IOCTL_COMMAND_COMPACT to be pending. 
        /// </summary>
        public void CancelListen()
        {
            var ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            uint bytes = 0;

            lock (_lock)
            {
                // A zero handle means the listener was never created or is already closed, and in
                // that case there is nothing to cancel.
                if (_StackHandle != IntPtr.Zero)
                {
                    // When the pending wait then returns a non-zero status, the worker calls the
                    // abort delegate and leaves its loop.
                    uint status =
                        Pica.IOCTLStack(_StackHandle, (uint)Ioctl.IOCTL.ICA_STACK_CANCEL_IO, IntPtr.Zero, 0, IntPtr.Zero, 0, out bytes);

                    if (status != 0)
                        ft.Log(FunctionTraceLevel.ERROR, "IOCTL_ICA_STACK_CANCEL_IO Status:{0}", status);
                }
            }

            ft.Exit();
        }


        private void Close()
        {
            var ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            lock (_lock)  // avoids a race condition with CreateConnection()
            {
                // The stack is closed before the connection it was opened on, and each handle is
                // zeroed so a repeated Close does nothing.
                if (this._StackHandle != IntPtr.Zero)
                {
                    Pica.StackConnectionClose(this._StackHandle);
                    Pica.CloseStack(this._StackHandle);
                    this._StackHandle = IntPtr.Zero;
                }
                if (this._ConnectionHandle != IntPtr.Zero)
                {
                    Pica.CloseConnection(this._ConnectionHandle);
                    this._ConnectionHandle = IntPtr.Zero;
                }
            }
            ft.Exit();
        }

        /// <summary>
        /// The default SetupStackWaitAddress is for client wait. 
        /// Overrride it to get the correct address from the ADM policy for the utility.
        /// </summary>
        private void SetupStackWaitAddress(ref ICA_STACK_ADDRESS address)
        {
            var ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            var bAttemptToObtainAdminPolicy = false;
            var bUseLocalAdapterOnly = false;

            // Begin Obrotro-specific code section IF002826
            if (bAttemptToObtainAdminPolicy)
            {
                ft.Log("Attempting to obtain AD policy settings");
                // Get the accessor for the WinstationAccessors policy
                Obrotro.ICA.WinstationAccessors winstationAccessors =
                    new Obrotro.ICA.WinstationAccessors(LockSetting.LOCAL_AND_POLICY, CacheSetting.UPDATE_AND_LOAD_CACHED_VALUE);

                // Get the value from the corresponding policy
                bUseLocalAdapterOnly = winstationAccessors.LocalhostOnlyAccess;
            }

            // Use the value of the policy setting to set the stack address
            if ((bAttemptToObtainAdminPolicy) && (bUseLocalAdapterOnly))
            {
                ft.Log(FunctionTraceLevel.VERBOSE, "Binding to local adapter only.");
                address.Address[10] = 0xff;
                address.Address[11] = 0xff;
                address.Address[12] = 127;
                address.Address[13] = 0;
                address.Address[14] = 0;
                address.Address[15] = 1;
            }
            else
            {
                ft.Log(FunctionTraceLevel.VERBOSE, "Binding to all adapters.");
                // An all-zero address is what the "all adapters" branch binds to, and it also
                // erases anything left from an earlier arming.
                System.Array.Clear(address.Address, 0, address.Address.Length);
            }
            // End Obrotro-specific code section

            ft.Exit();
        }

        /// <summary>
        /// Thread procedure to accept
        /// </summary>
        private void AcceptConnectionsThreadProc(Object eventArg) // From ICAP_ListenerThread()
        {
            // Runs on a CustomThreadPool thread queued by CreateListener; eventArg is not read.
            var ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            lock (_lock)
            {
                if (_IsHdxDirectListener)
                {
                    // Don't change the state from HdxDirect. Leave HDX Direct listener alone here.
                    _state = IcaListenerState.HdxDirect;
                }
                else
                {
                    // Default listener is handling both ring 0 and ring 3 connections now
                    _state = IcaListenerState.Listening;
                }
            }

            // Wait for the server start event, so we can be notified of who listens first: ICA listener or the server
            // Plus we want to have the correct Wsconfig structure(moved in AcceptConnections thread) to be passed 
            // in ProcessAcceptedConnection
            _IcaListenerStartEvent?.WaitOne();

            // The flag is re-read on each pass. An HDX Direct listener never enters the loop, so
            // its worker only records the state and returns.
            while (!_IsHdxDirectListener)
            {
                if (WaitForIncomingConnection())
                {
                    if (!_AcceptCloseConnection)
                    {
                        // The callback receives _config, _endpoint and the updated _endpointLength
                        // by value, and the worker loops back to wait for the next connection.
                        _ProcessAcceptedConnnectionDelegate(_config, _endpoint, _endpointLength);
                    }
                    else
                    {
                        // accept connection without establishing ICA connection
                        IcaConnection connection = null;
                        IcaClientStack ClientStack = null;

                        // creates multiplxer connection handle, clientstack handle
                        connection = IcaConnection.Create(true);
                        if (connection != null)
                        {
                            ClientStack = IcaClientStack.OpenStack(connection);
                            if ((ClientStack != null) && (ClientStack.ConnectionAccept(_config, _endpoint, _endpointLength)))
                            {
                                ClientStack.ConnectionAcceptComplete();
                            }
                        }
                        if (ClientStack != null)
                        {
                            ClientStack.Dispose();
                        }

                        if (connection != null)
                        {
                            connection.Dispose();
                        }
                    }
                }
                else
                {
                    ft.Log("WaitForIncomingConnection() returned false.");

                    // WaitForIncomingConnection() returned false. We are no longer listening and
                    // we won't be doing any accepting until we create a new listener
                    if (_WaitConnectionAbortDelegate != null)
                    {
                        ft.Log("Call listener abort delegate.");
                        // The abort callback receives the last config and endpoint, so its owner
                        // can react to the listener no longer accepting connections.
                        _WaitConnectionAbortDelegate(_config, _endpoint, _endpointLength);
                    }
                    break;
                }

            }

            lock (_lock)
            {
                if (_IsHdxDirectListener)
                {
                    // Don't change the state to Closed. Leave HDX Direct listener alone here.
                    _state = IcaListenerState.HdxDirect;
                }
                else
                {
                    // Only non-HDX listeners return to Closed; the handles remain open until the
                    // listener is disposed.
                    _state = IcaListenerState.Closed;
                }
            }
            ft.Exit();
        } //ICAP_ListenerThread()

        // Overrides /////////////////////////////////////////////////////////////////////////////////////////

        protected override void SafeDisposeObj(bool disposing)
        {
            // Disposal releases the stack and connection handles through the same locked Close
            // used elsewhere.
            Close();
        }

    } //IcaListener
} // Obrotro.Portica.ICA
