using System;

using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// A stack handle opened on an IcaConnection. Control requests go to the stack, and Close
    /// releases the handle; the client and listener stacks run their own steps first and then call
    /// this Close through base.
    /// </summary>
    internal abstract class IcaStack : IcaHandle
    {
        /// <summary>
        /// Held so the connection is not finalized, and its handle closed, while the stack opened
        /// on it is still in use.
        /// </summary>
        private readonly IcaConnection _connection;

        /// <summary>
        /// Returns IntPtr.Zero when the driver refuses the stack; the status is only logged.
        /// </summary>
        protected static IntPtr Open(IcaConnection connection)
        {
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            IntPtr handle = IntPtr.Zero;
            uint status = Pica.OpenStack(connection.Handle, out handle);
            if(status != 0)
            {
                e.Log("Status:{0}", status);
                handle = IntPtr.Zero;
            }
            e.Exit();
            return handle;
        }

        protected IcaStack(IntPtr handle, IcaConnection connection)
            : base(handle)
        {
            _connection = connection;
        }

        protected override void Close(IntPtr handle)
        {
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            // The close status is only logged; a failure does not throw.
            uint status = Pica.CloseStack(handle);
            e.Exit("Status:{0:x}", status);
        }

        protected override uint HandleIOControl(IntPtr handle, uint code, IntPtr pIn, uint iLength, IntPtr pOut, uint oLength, out uint bytes)
        {
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            bytes = 0;
            uint fret = Pica.IOCTLStack(handle, code, pIn, iLength, pOut, oLength, out bytes);
            e.Exit();
            return fret;
        }
    }
}
