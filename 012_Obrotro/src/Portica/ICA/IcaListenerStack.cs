namespace Obrotro.Portica.ICA {
    using System;
    using System.Diagnostics;
    using System.Reflection;
    using System.Threading;
    using Obrotro.Utils.Kernel32;
    using Obrotro.Utils.Diagnostics;

    internal class IcaListenerStack : IcaStack {

        private uint _threadId; // Id of thread that opened connection
        /// <summary>
        /// The event starts signalled and is reset while a wait is in progress, so a cancel can
        /// wait for that wait to return before the handle is used again.
        /// </summary>
        private EventWaitHandle _event; // Used to serialize active Connection Wait calls
        private const uint ListenCancelWait = 1000; // Wait 1 second for ICA listener cancel api to return

        public static IcaListenerStack OpenStack(IcaConnection connection) {
            var ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            IcaListenerStack stack = null;
            // Returns null unless the connection is a listener and a stack handle could be opened.
            if (connection.IsListener) {
                IntPtr handle = Open(connection);
                if (handle != IntPtr.Zero) {
                    stack = new IcaListenerStack(handle, connection);
                }
            }
            ft.Exit();
            return stack;
        }

        private IcaListenerStack(IntPtr handle, IcaConnection connection) : base(handle,connection) {
            _event = new EventWaitHandle(true, EventResetMode.ManualReset);
            _threadId = Kernel32.GetCurrentThreadId();
        }

        /// <summary>
        /// Create an ICA stack handle that can be used to wait for an incoming connection.
        /// </summary>
        public bool CreateListener(WSCONFIGW config, out ICA_ENDPOINT endpoint, out uint endpointLength) {
            var ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            ICA_STACK_ADDRESS listenerStackAddress;
            listenerStackAddress = new ICA_STACK_ADDRESS();
            listenerStackAddress.Address = new byte[128];
            SetupStackWaitAddress (ref listenerStackAddress);

            endpoint = new ICA_ENDPOINT();
            endpoint.RemoteAddress = new ICA_STACK_ADDRESS();
            // 244 is the starting endpoint buffer length given to the driver.
            endpointLength = 244;

            bool bReturn = false;
            try
            {
                uint status = Pica.StackConnectionWait1(this.Handle, ref config,
                    ref listenerStackAddress, ref endpoint, endpointLength, out uint returnLength);

                if (status == 0)
                    bReturn = true;
            }
            catch (Exception ex)
            {
                ft.Except(ex);
                throw;
            }
            ft.Exit();
            return bReturn;
        }

        /// <summary>
        /// This function waits for incoming connection on an ICA stack which has been setup to accept
        /// connections.
        /// </summary>
        public bool ConnectionWait(ref ICA_ENDPOINT endpoint, ref uint endpointLength) {
            var ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Reset before the wait call; it is Set again only if the call returns normally, so an
            // exception leaves it unsignalled and a later cancel waits out the full second.
            _event.Reset();

            bool bReturn = false;
            try {

                uint status = Pica.StackConnectionWait2(this.Handle, ref endpoint, endpointLength, out uint returnLength);
                // ERROR_MORE_DATA means the endpoint buffer was too small; the log shows the given
                // and the needed length, and the status then counts as a failure.
                if (status == 234 /* ERROR_MORE_DATA */)
                    ft.Log(FunctionTraceLevel.ERROR, "Buffer overflow! Gave {0} Expected {1}", endpointLength, returnLength);

                if (status != 0) {
                    ft.Log(FunctionTraceLevel.ERROR, "Status:{0}", status);
                    // Any failed wait closes the stack handle through the base Close, which skips
                    // the thread check in this class's Close override.
                    base.Close(this.Handle);
                }
                else {
                    endpointLength = returnLength;
                    bReturn = true;
                }
            }
            catch(Exception ex) {
                ft.Except(ex);
                throw;
            }
            _event.Set();
            ft.Exit();
            return bReturn;

        }

        /// <summary>
        /// Cancels an async listen IOCTL. Expects ICA_STACK_COMMAND_LISTEN| ICA_IOCTL_COMMAND_COMPACT to be pending.
        /// </summary>
        public void ConnectionCancel() {
            var ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            uint bytes = 0;

            uint status = 
                Pica.IOCTLStack(this.Handle, (uint)Ioctl.IOCTL.ICA_STACK_CANCEL_IO, IntPtr.Zero, 0, IntPtr.Zero, 0, out bytes);
            if (status != 0) {
                ft.Log(FunctionTraceLevel.ERROR, "IOCTL_ICA_STACK_CANCEL_IO Status:{0}",status);
            }

            // The wait is capped at ListenCancelWait (1000 ms); if the pending wait has not
            // returned by then, this method returns anyway and does not report it.
            _event.WaitOne((int)ListenCancelWait, false); //this wait is required to serilaize access to the handle

            ft.Exit();
        }

        protected override void Close(IntPtr handle) {
            var ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            uint threadId = Kernel32.GetCurrentThreadId();
            // Closing from another thread is allowed, but the open and close thread ids and a
            // stack trace are logged.
            if (threadId != this._threadId) {
                ft.Log("Open thread:{0} Close thread:{1}", _threadId, threadId);

                StackTrace trace = new StackTrace(true);// true means get source filename
                ft.Log(trace.ToString());
            }

            base.Close(handle);
            ft.Exit();
        }

        /// <summary>
        /// The default SetupStackWaitAddress is for client wait. Overrride it to get the correct address from
        /// the ADM policy for the utility.
        /// </summary>
        private void SetupStackWaitAddress(ref ICA_STACK_ADDRESS address) {
            var ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Unlike IcaListener, this always reads the policy, so the LocalhostOnlyAccess setting
            // takes effect here.
            ft.Log("Attempting to obtain AD policy settings");
            // Get the accessor for the WinstationAccessors policy
            Obrotro.ICA.WinstationAccessors winstationAccessors = new Obrotro.ICA.WinstationAccessors(
                GroupPolicy.Accessors.LockSetting.LOCAL_AND_POLICY, GroupPolicy.Accessors.CacheSetting.UPDATE_AND_LOAD_CACHED_VALUE);

            // Get the value from the corresponding policy
            bool bUseLocalAdapterOnly = winstationAccessors.LocalhostOnlyAccess;

            // Use the value of the policy setting to set the stack address
            if (bUseLocalAdapterOnly) {
                ft.Log(FunctionTraceLevel.VERBOSE,"Binding to local adapter only.");
                address.Address[0] = 127;
                address.Address[1] = 0;
                address.Address[2] = 0;
                address.Address[3] = 1;
            }
            else {
                ft.Log(FunctionTraceLevel.VERBOSE, "Binding to all adapters.");
                Array.Clear(address.Address, 0, address.Address.Length);
            }
            ft.Exit();
        }

    } //IcaListenerStack

}
