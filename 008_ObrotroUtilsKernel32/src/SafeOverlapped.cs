/*
 * Owns one native OVERLAPPED tied to an event, for NamedPipe's overlapped read, write and connect
 * calls. The constructor packs it, and Native hands its address to those calls. Wait and GetResult
 * then wait on the event and collect the outcome. GetResult either waits inside
 * GetOverlappedResult when timeout is -1, or first waits with a cancel event and then asks without
 * blocking. Dispose unpacks and frees the native memory once.
 */
using System;
using System.Threading;
using Obrotro.Utils.Diagnostics;
using System.Reflection;

namespace Obrotro.Utils.Kernel32
{
    public class SafeOverlapped : Overlapped, IDisposable
    {
        public enum WaitResult { Error, OperationCompleted, WaitCancelled };
        private int _disposed;
        private EventWaitHandle _waitHandle;
        private IntPtr _pNative = IntPtr.Zero;

        public SafeOverlapped()
        {
            _waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            // The event handle must be set before Pack, because Pack copies it into the native
            // structure and a later change would not reach it.
            EventHandleIntPtr = _waitHandle.SafeWaitHandle.DangerousGetHandle();
            unsafe
            {
                // Pack with no callback and no buffers allocates a fixed NativeOverlapped, which
                // stays in place until Dispose frees it.
                _pNative = new IntPtr(Pack(null, null));
            }
        }

        /// <summary>
        /// Uses the caller's event instead of creating one; it must likewise be assigned before
        /// Pack.
        /// </summary>
        public SafeOverlapped(EventWaitHandle waitHandle)
        {
            _waitHandle = waitHandle;
            EventHandleIntPtr = _waitHandle.SafeWaitHandle.DangerousGetHandle();
            unsafe
            {
                _pNative = new IntPtr(Pack(null, null));
            }
        }

        ~SafeOverlapped()
        {
            Dispose(false);
        }

        public IntPtr Native
        {
            get { return _pNative; }
        }

        public EventWaitHandle Event
        {
            get { return _waitHandle; }
        }

        public bool Wait(int timeout)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.TRACE);
            // Returns true only for WAIT_OBJECT_0. A timeout or failure code is logged through
            // Error and gives false.
            WAIT_RETURN ret = (WAIT_RETURN)Kernel32.WaitForSingleObjectEx(EventHandleIntPtr, timeout, false);
            if ((int)ret != 0)
            {
                Error err = new Error((uint)ret);
                trace.Log(FunctionTraceLevel.ERROR, "Error:{0} {1}", err.Code, err.Text);
            }
            trace.Exit();
            return (ret == WAIT_RETURN.WAIT_OBJECT_0);
        }

        public WaitResult Wait(int timeout, EventWaitHandle cancelEvent)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.TRACE);
            WaitResult eRet = WaitResult.Error;

            // Index 0 is the I/O event and index 1 the cancel event, so WAIT_OBJECT_0 + 1 means
            // cancellation. With wait-all false, the lowest signalled index is reported, so
            // completion wins if both events are set.
            IntPtr[] pEvents = new IntPtr[2];
            pEvents[0] = EventHandleIntPtr;
            pEvents[1] = cancelEvent.SafeWaitHandle.DangerousGetHandle();

            WAIT_RETURN ret = (WAIT_RETURN)Kernel32.WaitForMultipleObjectsEx(2, pEvents, false, timeout, false);
            if ((int)ret == 0)
            {
                eRet = WaitResult.OperationCompleted;
            }
            else if (WAIT_RETURN.WAIT_OBJECT_0 + 1 == ret)
            {
                trace.Log(FunctionTraceLevel.ERROR, "Wait cancelled");
                eRet = WaitResult.WaitCancelled;
            }
            else
            {
                Error err = new Error((uint)ret);
                trace.Log(FunctionTraceLevel.ERROR, "Error:{0} {1}", err.Code, err.Text);
            }
            trace.Exit();
            return eRet;
        }

        public bool GetResult(IntPtr handle, int timeout, ref uint bytes)
        {
            return GetResult(handle, timeout, ref bytes, new EventWaitHandle(false, EventResetMode.ManualReset));
        }

        /// <summary>
        /// With timeout -1, the wait happens inside GetOverlappedResult. Otherwise Wait runs first
        /// and GetOverlappedResult is called without waiting, so it fails if the operation is still
        /// pending after a timeout. A cancelled wait also calls CancelIo on the handle before the
        /// result is collected.
        /// </summary>
        public bool GetResult(IntPtr handle, int timeout, ref uint bytes, EventWaitHandle cancelEvent)
        {
            bool bGetResult = true;
            if (-1 != timeout)
            {
                WaitResult res = Wait(timeout, cancelEvent);
                bGetResult = false;
                if (WaitResult.WaitCancelled == res)
                {
                    Kernel32.CancelIo(handle);
                }
            }
            return GetResult(handle, bGetResult, ref bytes);
        }

        public bool GetResult(IntPtr handle, bool wait, ref uint bytes)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.TRACE);
            bool bRet = Kernel32.GetOverlappedResult(handle, _pNative, ref bytes, wait);
            if (!bRet)
            {
                Error err = Error.Last;
                trace.Log("Error:{0} {1}", err.Code, err.Text);
            }
            return bRet;
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The native structure is freed on both the Dispose and finalizer paths because it is
        /// unmanaged; the managed references are cleared only when disposing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (0 == Interlocked.Exchange(ref _disposed, 1))
            {
                if (disposing)
                {
                    EventHandleIntPtr = IntPtr.Zero;
                    _waitHandle = null;
                }
                if (IntPtr.Zero != _pNative)
                {
                    unsafe
                    {
                        // Unpack releases what Pack pinned, and only then does Free return the
                        // native memory.
                        Unpack((NativeOverlapped*)_pNative.ToPointer());
                        Free((NativeOverlapped*)_pNative.ToPointer());
                    }
                    _pNative = IntPtr.Zero;
                }
            }
        }
        #endregion
    }
}
