using System;
using System.Reflection;
using System.Threading;
using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;
using Obrotro.Portica.ICA;
using static Obrotro.Portica.ICA.Ioctl;

namespace Obrotro.Portica
{
    #region VirtualChannel

    /// <summary>
    /// Class that encapsulates a virtual channel, including async and sync IO.
    /// </summary>
    class VirtualChannel : SafeDispose
    {
        #region IODelegate

        /// <summary>
        /// Delegate for a read activity.
        /// </summary>
        /// <param name="data">The buffer containing the read data.</param>
        /// <returns>True to queue for another read.</returns>
        public delegate bool IODelegate(UnmanagedBuffer data);

        #endregion

        #region Members

        /// <summary>
        /// Win32 ERROR_IO_PENDING.
        /// </summary>
        private const int ErrorIoPending = 997;

        /// <summary>
        /// _overlapped and _buffer are only created when bufferSize is above zero. Without them,
        /// QueueRead, OnReadComplete and Event cannot be used, and only Open and DeviceIoControl
        /// can.
        /// </summary>
        private IcaChannel _channel;
        private SafeOverlapped _overlapped;
        private UnmanagedBuffer _buffer;
        private IODelegate _readDelegate;
        private CHANNELCLASS _channelClass;
        private string _channelName;

        #endregion

        #region Properties

        /// <summary>
        /// Fetch the event for the channel.
        /// </summary>
        public EventWaitHandle Event
        {
            get { return _overlapped.Event; }
        }

        #endregion

        #region Construction

        /// <summary>
        /// Constructor.
        /// </summary>
        public VirtualChannel(CHANNELCLASS channelClass, IODelegate readDelegate, uint bufferSize)
        {
            _channelClass = channelClass;
            // A class-based channel has an empty name, and the channel class decides which channel
            // OpenChannel opens.
            _channelName = "";
            _readDelegate = readDelegate;
            if (bufferSize > 0)
            {
                _overlapped = new SafeOverlapped();
                _buffer = new UnmanagedBuffer(bufferSize, MethodInfo.GetCurrentMethod());
            }
        }

        public VirtualChannel(string channelName, IODelegate readDelegate, uint bufferSize)
        {
            _channelClass = CHANNELCLASS.VIRTUAL;
            _channelName = channelName;
            _readDelegate = readDelegate;
            if (bufferSize > 0)
            {
                _overlapped = new SafeOverlapped();
                _buffer = new UnmanagedBuffer(bufferSize, MethodInfo.GetCurrentMethod());
            }
        }

        #endregion

        #region Scenarios

        /// <summary>
        /// Open the Virtual Channel.
        /// </summary>
        /// <param name="connection">The connection to open on.</param>
        /// <remarks>This function is semi-async.</remarks>
        public bool Open(IcaConnection connection)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            trace.Log("Class:{0} Name:{1}", _channelClass, _channelName);
            _channel = connection.OpenChannel(_channelClass, _channelName);

            trace.Exit();

            // The result is false when OpenChannel returns null. In that case _channel stays null,
            // and reads on this channel must not be queued.
            return (_channel != null);
        }

        /// <summary>
        /// Queue an async read, logging error other than pending.
        /// </summary>
        public void QueueRead()
        {
            FunctionTrace trace = FunctionTrace.Enter(
                MethodInfo.GetCurrentMethod(),
                FunctionTraceLevel.FinestInfo);

            uint bytes = 0;
            IntPtr read_buffer_ptr = _buffer.Address;
            uint read_buffer_size = _buffer.Size;

            // A false return with ERROR_IO_PENDING means the read was queued. Its completion
            // signals the Event, and the owner then calls OnReadComplete.
            if (!Kernel32.ReadPtr(
                    _channel.Handle, 
                    read_buffer_ptr, 
                    read_buffer_size, 
                    ref bytes,
                    _overlapped.Native))
            {
                Error err = Obrotro.Utils.Kernel32.Error.Last;
                // Any other error is only logged. No read is left pending, so the Event is not
                // signalled again by this call.
                if (ErrorIoPending != (int)err.Code)
                {
                    trace.Log("Channel:{0} {1} Error:{2} {3}",
                        _channelClass, _channelName, err.Code, err.Text);
                }
            }

            trace.Exit();
        }

        /// <summary>
        /// Called when the overlapped IO of Virtual Channel read completes.
        /// </summary>
        public void OnReadComplete()
        {
            FunctionTrace trace = FunctionTrace.Enter(
                MethodInfo.GetCurrentMethod(),
                FunctionTraceLevel.FinestInfo);

            uint bytes = 0;
            // The false argument means no wait. This relies on the completion already having been
            // signalled.
            if (!_overlapped.GetResult(
                    _channel.Handle,
                    false,
                    ref bytes))
            {
                // error here means the IO call completed with an error!
                // Definitely means something bad happening here
                Error err = Obrotro.Utils.Kernel32.Error.Last;
                trace.Log("Error:{0} {1}", err.Code, err.Text);

                /*
                 * At least one error code (64) appears when PICA stack is shutdown. 
                 * Everytime we send a read request. So introduce a small pause to avoid 
                 * flooding the traces!
                 */
                Thread.Sleep(250);
            }
            else if (!IsDisposed)
            {
                try
                {
                    trace.Log("bytes:{0}", bytes);
                    // Length is set to the number of bytes actually read, so the delegate sees
                    // only that much valid data and not the full Size.
                    _buffer.Length = bytes;

                    // With no delegate set, the channel always requeues, so reading goes on until
                    // the channel is disposed.
                    bool requeue = true;
                    if (_readDelegate != null)
                    {
                        requeue = _readDelegate(_buffer);
                    }
                    if (requeue)
                    {
                        QueueRead();
                    }
                }
                catch (UnmanagedBufferGuardException uex)
                {
                    // Disposing while a read is being handled can surface here as a guard
                    // exception. That case is expected and logged only as a warning.
                    if (IsDisposed)
                    {
                        // we have invented new code path in UnmanagedBuffer to specially
                        // report this situation - we can simply ignore it
                        trace.Log(FunctionTraceLevel.Warning,
                            "(!) Warning: attempted to read from already disposed UnmanagedBuffer => ignore");
                    }
                    else
                    {
                        trace.Log(FunctionTraceLevel.Critical,
                            "(!) Critical error: detected invalid UnmanagedBuffer guard => attempt to continue");
                    }
                    trace.Except(uex);
                }
                catch (Exception ex)
                {
                    // Other exceptions from the delegate are logged and swallowed. No new read is
                    // queued, so reading on this channel stops.
                    trace.Except(ex);
                }
            }
            else
            {
                trace.Log(FunctionTraceLevel.Debug,
                    "Current object already disposed => ignore read");
            }

            trace.Exit();
        }

        #endregion

        #region IOCTL

        /// <summary>
        /// Execute a Device IO Control command on the ICA stack.
        /// </summary>
        /// <param name="code">The operation code.</param>
        /// <param name="ibuff">The in buffer.</param>
        /// <param name="obuff">The out buffer.</param>
        /// <returns>True if successful.</returns>
        public bool DeviceIoControl(IOCTL code, UnmanagedBuffer ibuff, UnmanagedBuffer obuff)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool result = false;
            if (_channel != null)
            {
                result = _channel.DeviceIoControl(code, ibuff, obuff);
            }
            trace.Exit("IOCTL:{0} Return:{1}", code, result);
            return result;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Dispose of this object.
        /// </summary>
        /// <param name="disposing">True if this is normal dispose, false if finalize.</param>
        protected override void SafeDisposeObj(bool disposing)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Managed references are cleared only on a normal dispose. The native channel,
            // overlapped and buffer are released on both paths.
            if (disposing)
            {
                trace.Log(FunctionTraceLevel.Debug,
                    "VirtualChannel.Dispose {0}{1}",
                    _channelClass, _channelName);
                _channelName = null;
                _readDelegate = null;
            } 
            if (_channel != null)
            {
                _channel.Dispose();
                // _channel is set to null, so DeviceIoControl returns false after dispose and does
                // not touch the closed channel.
                _channel = null;
            }
            if (_overlapped != null)
            {
                _overlapped.Dispose();
            }
            if (_buffer != null)
            {
                ((SafeDispose)_buffer).Dispose();
            }

            trace.Exit();
        }

        #endregion
    }

    #endregion
}
