/*
 * Wraps a Pica virtual channel handle opened on a connection and moves fixed-size structs over it
 * with overlapped I/O. OpenChannel asks Pica for a channel and returns an IcaChannel only on
 * status 0. Write and Read each place one struct in an unmanaged buffer, start the transfer, wait
 * through the caller's SafeOverlapped up to a timeout, and accept only a transfer of the full
 * buffer size. HandleIOControl routes IOCTLs to Pica's channel entry point, and Close cancels
 * pending I/O before closing the channel.
 */
using System;

using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;

namespace Obrotro.Portica.ICA
{
    internal class IcaChannel : IcaHandle
    {
        /// <summary>
        /// These are the channel names passed to OpenChannel. Several carry trailing spaces that
        /// pad them to seven characters, and those spaces are part of the value.
        /// </summary>
        public const string VIRTUAL_SCREEN = "CTXSCRN";     // CTXSCRN virtual channel
        public const string VIRTUAL_LPT1 = "CTXLPT1";     // CTXLPT1 virtual channel
        public const string VIRTUAL_LPT2 = "CTXLPT2";     // CTXLPT2 virtual channel
        public const string VIRTUAL_COM1 = "CTXCOM1";     // CTXCOM1 virtual channel
        public const string VIRTUAL_COM2 = "CTXCOM2";     // CTXCOM2 virtual channel
        public const string VIRTUAL_CPM = "CTXCPM ";     // CTXCPM virtual channel
        public const string VIRTUAL_CCM = "CTXCCM ";     // CTXCCM virtual channel
        public const string VIRTUAL_CDM = "CTXCDM ";     // CTXCDM virtual channel
        public const string VIRTUAL_CLIPBOARD = "CTXCLIP";    // CTXCLIP Clipboard virtual channel
        public const string VIRTUAL_THINWIRE = "CTXTW  ";    // CTXTW Thinwire 
        public const string VIRTUAL_PASSTHRU = "CTXPASS";    // CTXPASS ICA Passthru virtual channel
        public const string VIRTUAL_CAM = "CTXCAM ";    // CTXCAM Camera
        public const string VIRTUAL_LIC = "CTXLIC";       // CTXLIC ICA Licensing virtual channel
        public const string VIRTUAL_PN = "CTXPN  ";       // CTXPN Plug and Play virtual channel
        public const string VIRTUAL_OEM = "OEMOEM ";       // OEM Virtual channel  obsolete
        public const string VIRTUAL_OEM2 = "OEMOEM2";       // OEM2 Virtual channel
        public const string VIRTUAL_SEAMLESS = "CTXTWI";       // CTXTWI Seamless Connection
        public const string VIRTUAL_ZLFNTKB = "CTXZLFK";    // CTXZLFK Fast Keyboard Monitor 
        public const string VIRTUAL_ZLC = "CTXZLC ";       // CTXZLC Framehawk Virtual Channel
        public const string VIRTUAL_ICACTL = "CTXCTL ";       // CTXCTL Control Channel
        public const string VIRTUAL_SCARD = "CTXSCRD";     // CTXSCRD Central Smartcard Reader virtual channel
        public const string VIRTUAL_SBROWSE = "CTXSBR";      // CTXSBR Client Side Browser redirection
        public const string VIRTUAL_MM = "CTXMM  ";          // Audio Redirection
        public const string VIRTUAL_TWN = "CTXTWN ";        // Multimedia Redirection
        

        private const int VIRTUAL_MAXIMUM = 64;

        /// <summary>
        /// handle is the parent connection's handle; IcaConnection.OpenChannel passes its own
        /// Handle here.
        /// </summary>
        public static IcaChannel OpenChannel(IntPtr handle, CHANNELCLASS channelClass, string channelName)
        {
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            IcaChannel fret = null;
            try
            {
                IntPtr newHandle = IntPtr.Zero;
                uint status = Pica.OpenChannel(handle, channelClass, channelName, out newHandle);
                // Any nonzero status is logged and null is returned, so callers must check for
                // null rather than catch an exception.
                if(status == 0)
                {
                    fret = new IcaChannel(newHandle);
                }
                else
                {
                    e.Log("Status:{0}", status);
                }
            }
            catch(Exception exception)
            {
                // Exceptions are logged and rethrown, and e.Exit is then skipped.
                e.Except(exception);
                throw;
            }
            e.Exit();
            return fret;
        }

        /// <summary>
        /// Private, so a channel object exists only after Pica returned status 0 in OpenChannel.
        /// </summary>
        private IcaChannel(IntPtr handle)
            : base(handle)
        {
        }

        protected override void Close(IntPtr handle)
        {
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            // Pending I/O on the handle is cancelled before the channel is closed. A CancelIo
            // failure is only logged, and the close still runs.
            if(!Kernel32.CancelIo(handle))
            {
                Error error = Error.Last;
                e.Log("CancelIO Error:{0} {1}", error.Code, error.Text);
            }
            uint status = Pica.CloseChannel(handle);
            if(status != 0)
            {
                // Close reports nothing to its caller; a failing CloseChannel status is only
                // logged.
                e.Log("CloseChannel Status:{0}", status);
            }
            e.Exit();
        }

        protected override uint HandleIOControl(IntPtr handle, uint code, IntPtr pIn, uint iLength, IntPtr pOut, uint oLength, out uint bytes)
        {
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            bytes = 0;
            uint fret = Pica.IOCTLChannel(handle, code, pIn, iLength, pOut, oLength, out bytes);
            e.Exit();
            return fret;
        }

        public bool Write<T>(T obj, SafeOverlapped overlapped, int timeout)
            where T : struct
        {
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            bool fret = false;
            using(UnmanagedBuffer buf = UnmanagedBuffer.AllocCopy(obj, System.Reflection.MethodBase.GetCurrentMethod()))
            {
                uint transfered = 0;
                // The write is started on overlapped.Native. A true result or IO_PENDING both lead
                // to GetResult, which waits up to timeout and updates transfered.
                fret = Kernel32.WritePtr(Handle, buf.Address, buf.Size, ref transfered, overlapped.Native);
                // The last error is captured right after the write, before any later call can
                // replace it.
                Error error = Error.Last;
                if(fret || error.Code == Error.IO_PENDING)
                {
                    fret = overlapped.GetResult(Handle, timeout, ref transfered);
                }
                if(fret == false)
                {
                    error.Reset();
                    e.Log(FunctionTraceLevel.Error, "Error:{0} {1}", error.Code, error.Text);
                }
                else// Write Success check the written size
                {
                    // A short write counts as failure; for example, a 24-byte buffer with 16 bytes
                    // written returns false.
                    if(transfered != buf.Size)
                    {
                        e.Log(FunctionTraceLevel.Error, "Wrote:{0} Expected:{1}", transfered, buf.Size);
                        fret = false;
                    }
                }
            }
            e.Exit();
            return fret;
        }

        public bool Read<T>(ref T obj, SafeOverlapped overlapped, int timeout)
            where T : struct
        {
            FunctionTrace e = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            bool fret = false;
            // The buffer is sized from obj, so the read expects exactly one T.
            using (UnmanagedBuffer buf = UnmanagedBuffer.Alloc(obj, System.Reflection.MethodBase.GetCurrentMethod()))
            {
                uint transfered = 0;
                fret = Kernel32.ReadPtr(Handle, buf.Address, buf.Size, ref transfered, overlapped.Native);
                Error error = Error.Last;
                if (fret || error.Code == Error.IO_PENDING)
                {
                    fret = overlapped.GetResult(Handle, timeout, ref transfered);
                }
                if (fret == false)
                {
                    error.Reset();
                    e.Log(FunctionTraceLevel.Error, "Error:{0} {1}", error.Code, error.Text);
                }
                else// Read Success check the read size
                {
                    if (transfered != buf.Size)
                    {
                        e.Log(FunctionTraceLevel.Error, "Expected:{0} Read:{1}", buf.Size, transfered);
                        fret = false;
                    }
                    else // read Valid Data
                    {
                        // obj is overwritten only after a full-size read. On a failure or a short
                        // read it keeps the caller's value.
                        buf.ToStructure(0, ref obj);
                    }
                }
            }
            e.Exit();
            return fret;
        }
    }
}
