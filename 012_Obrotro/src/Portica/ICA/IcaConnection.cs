/*
 * Wraps a Pica connection handle opened either as a listener or as a plain connection. It also
 * stores a connection id and a transaction id that this class only holds. Create picks the
 * connection type from the listener flag and returns null on any nonzero status. Channels can be
 * opened only on non-listener connections. HandleIOControl routes IOCTLs to Pica's connection
 * entry point, and Close closes the handle and logs its status.
 */
using System;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using System.Security.Principal;


namespace Obrotro.Portica.ICA
{
    internal class IcaConnection : IcaHandle
    {
        private bool _listener;

        private uint _ConnectionId;

        public static IcaConnection Create(bool listener)
        {
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            IntPtr connection = IntPtr.Zero;
            IcaConnection fret = null;
            try
            {
                ConnectionType connectType = ConnectionType.ICA_CONNECTION;
                if(listener)
                {
                    connectType = ConnectionType.ICA_LISTENER;
                }
                uint status = Pica.OpenConnection(out connection, connectType);
                if(status == 0)
                {
                    fret = new IcaConnection(connection, listener);
                }
                else
                {
                    // A failed open is logged in hex and yields null rather than an exception.
                    e.Log("Status:{0:x}", status);
                }
            }
            catch(Exception exception)
            {
                e.Except(exception);
                throw;
            }
            e.Exit();
            return fret;
        }

        private IcaConnection(IntPtr handle, bool listener)
            : base(handle)
        {
            _listener = listener;
        }

        public bool IsListener
        {
            get { return _listener; }
        }

        public IcaChannel OpenChannel(CHANNELCLASS channelClass, string channelName)
        {
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            IcaChannel channel = null;
            // A listener never opens channels; it returns null, the same as a failed
            // IcaChannel.OpenChannel.
            if(_listener == false)
            {
                channel = IcaChannel.OpenChannel(Handle, channelClass, channelName);
            }
            e.Exit();
            return channel;
        }

        public void SetAsXdIcaConnection()
        {
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // A failure is only logged; the caller gets no indication of it.
            if (this.DeviceIoControl(Ioctl.IOCTL.ICA_STACK_SET_CONNECTION_AS_ICA_XD_CONNECTION, null, null) == false)
            {
                e.Log(FunctionTraceLevel.Error, "IOCTL ICA_STACK_SET_CONNECTION_AS_ICA_XD_CONNECTION failed");
            }

            e.Exit();
        }

        public uint ConnectionId
        {
            get { return _ConnectionId; }
            set { _ConnectionId = value; }
        }

        /// <summary>
        /// Starts as an empty string, not null, and nothing in this class changes it except the
        /// setter.
        /// </summary>
        private string _TransactionId = String.Empty;

        public string TransactionId
        {
            get { return _TransactionId; }
            set { _TransactionId = value; }
        }

        protected override void Close(IntPtr handle)
        {
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            uint status = Pica.CloseConnection(handle);
            // The close status is logged on exit and not reported to the caller.
            e.Exit("Status:{0:x}", status);
        }

        protected override uint HandleIOControl(IntPtr handle, uint code, IntPtr pIn, uint iLength, IntPtr pOut, uint oLength, out uint bytes)
        {
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            bytes = 0;
            uint fret = Pica.IOCTLConnection(handle, code, pIn, iLength, pOut, oLength, out bytes);
            e.Exit();
            return fret;
        }
    }
}
