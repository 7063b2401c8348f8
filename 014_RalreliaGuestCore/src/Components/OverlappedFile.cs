/*
 * Wraps a native file or device handle opened for asynchronous I/O and exposes reads, writes and
 * device-control calls as tasks. Each operation packs an Overlapped with a completion callback,
 * registers cancellation to call CancelIoEx, and issues the native call. The completion callback,
 * or an immediate failure, then completes a TaskCompletionSource, disposes the registration and
 * frees the native structure. SynchronousIoctl blocks on that same task and turns exceptions into
 * Win32 error codes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Ralrelia.Guest.Core.Components.Interfaces;
using Ralrelia.Guest.Core.Services;

namespace Ralrelia.Guest.Core.Components
{
    public class OverlappedFile : IDisposable, IOverlappedFile
    {
        private readonly INativeMethods _nativeMethods;
        private readonly SafeHandle _handle;

        // ReSharper disable once TooManyDependencies
        public OverlappedFile(
            INativeMethods nativeMethods,
            string path,
            FileAccess access,
            FileShare share,
            FileMode mode,
            FileAttributes attributes = FileAttributes.Normal,
            FileOptions options = FileOptions.None)
        {
            _nativeMethods = nativeMethods;
            _handle = _nativeMethods.CreateFile(
                path.TrimEnd('\\'),
                access,
                share,
                IntPtr.Zero,
                mode,
                (FileAttributes)((int)attributes | (int)options | (int)FileOptions.Asynchronous),
                IntPtr.Zero);
            if (_handle.IsInvalid)
            {
                throw new Win32Exception(_nativeMethods.GetLastWin32Error());
            }

            // Binding to the thread pool is what makes the callbacks packed in StartOverlapped run
            // when native operations complete.
            ThreadPool.BindHandle(_handle);
        }

        public SafeHandle Handle => _handle;

        public Task<uint> Read(IntPtr buffer, long offset, uint size, CancellationToken ct)
        {
            return StartOverlapped(_nativeMethods.ReadFile, buffer, offset, size, ct);
        }

        public Task<uint> Write(IntPtr buffer, long offset, uint size, CancellationToken ct)
        {
            return StartOverlapped(_nativeMethods.WriteFile, buffer, offset, size, ct);
        }

        public async Task SimpleIoctl(uint code, CancellationToken cancellationToken)
        {
            using (var e = new ManualResetEvent(false))
            {
                // No input or output buffers are passed, so the task only reports whether the
                // control code succeeded.
                var overlapped = new Overlapped(0, 0, e.SafeWaitHandle.DangerousGetHandle(), null);
                await StartOverlapped(
                    (SafeHandle ptr, IntPtr buffer, uint bytes, out uint actualBytes, IntPtr o) =>
                        _nativeMethods.DeviceIoControl(ptr, code, buffer, bytes, IntPtr.Zero, 0, out actualBytes, o),
                    IntPtr.Zero,
                    0,
                    overlapped,
                    cancellationToken);
            }
        }

        public int SynchronousIoctl(uint code, IntPtr inBuffer, uint inBufferSize, IntPtr outBuffer,
            uint outBufferSize, out uint bytesReturned)
        {
            // Blocks the calling thread until the completion callback runs; the token is None, so
            // cancellation can come only from outside, for example through CancelIoEx.
            var task = StartOverlapped(
                (SafeHandle ptr, IntPtr buffer, uint bytes, out uint actualBytes, IntPtr o) =>
                    _nativeMethods.DeviceIoControl(ptr, code, buffer, bytes, outBuffer, outBufferSize, out actualBytes, o),
                inBuffer,
                inBufferSize,
                new Overlapped(),
                CancellationToken.None);
            try
            {
                bytesReturned = task.GetAwaiter().GetResult();
                return Win32ErrorCodes.ErrorSuccess;
            }
            catch (Win32Exception ex)
            {
                bytesReturned = 0;
                return ex.NativeErrorCode;
            }
            catch (OperationCanceledException)
            {
                bytesReturned = 0;
                return 995 /* UnsafeNativeMethods.ERROR_OPERATION_ABORTED */;
            }
        }

        private Task<uint> StartOverlapped(
            FileReadOrWrite operation,
            IntPtr buffer,
            long offset,
            uint size,
            CancellationToken ct)
        {
            // Splits the 64-bit offset into two 32-bit halves. Example: 0x1_0000_0200 gives a low
            // half of 0x200 and a high half of 1.
            var offsetLow = (int)offset;
            var offsetHigh = (int)(offset >> 32);

            var overlapped = new Overlapped {OffsetLow = offsetLow, OffsetHigh = offsetHigh};

            return StartOverlapped(operation, buffer, size, overlapped, ct);
        }

        private unsafe Task<uint> StartOverlapped(
            FileReadOrWrite operation,
            IntPtr buffer,
            uint numBytes,
            Overlapped overlapped,
            CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<uint>();
            // Starts empty because the callback below captures this variable; the real
            // registration is assigned after Pack and is the one disposed on completion.
            var cancelRegistration = new CancellationTokenRegistration();

            // Pack pins the Overlapped and returns a native pointer that has to be freed exactly
            // once, which CompleteOverlapped does.
            var native = overlapped.Pack(
                (uint errorCode, uint bytes, NativeOverlapped* o) =>
                    CompleteOverlapped(tcs, cancelRegistration, (int)errorCode, bytes, o),
                null);
            cancelRegistration = cancellationToken.Register(() => { _nativeMethods.CancelIoEx(_handle, new IntPtr(native)); });
            // A token that is already canceled completes the task as canceled and frees the
            // structure without issuing the native call.
            if (cancellationToken.IsCancellationRequested)
            {
                CompleteOverlapped(tcs, cancelRegistration, 995 /* UnsafeNativeMethods.ERROR_OPERATION_ABORTED */, 0, native);
                return tcs.Task;
            }

            // The native function returns an error code, with success as zero.
            var result = operation(_handle, buffer, numBytes, out var actualBytes, new IntPtr(native));
            switch (result)
            {
                // Success and I/O pending both leave completion to the callback, because the bound
                // handle still queues a completion in both cases.
                case Win32ErrorCodes.ErrorSuccess:
                    // Notification will come through the callback
                    break;
                case 997 /* UnsafeNativeMethods.ERROR_IO_PENDING */:
                    // Operation is proceeding asynchronously
                    break;
                case Win32ErrorCodes.ErrorMoreData:
                    // A warning such as more data still queues a completion, which carries the
                    // error code to the callback.
                    break;
                default:
                    // Any other code means nothing was queued, so the task is completed here with
                    // that error, which also frees the native structure.
                    CompleteOverlapped(tcs, cancelRegistration, result, actualBytes, native);
                    break;
            }

            return tcs.Task;
        }

        private unsafe void CompleteOverlapped(
            TaskCompletionSource<uint> tcs,
            CancellationTokenRegistration cancelRegistration,
            int result,
            uint numBytes,
            NativeOverlapped* overlapped)
        {
            // Maps the code onto the task: success gives the byte count, operation aborted gives a
            // canceled task, and anything else gives a Win32Exception.
            if (result == Win32ErrorCodes.ErrorSuccess)
            {
                tcs.SetResult(numBytes);
            }
            else if (result == 995 /* UnsafeNativeMethods.ERROR_OPERATION_ABORTED */)
            {
                tcs.SetCanceled();
            }
            else
            {
                tcs.SetException(new Win32Exception(result));
            }

            cancelRegistration.Dispose();

            Overlapped.Free(overlapped);
        }

        #region IDisposable

        /// <summary>
        /// Only the native handle is owned, and it is released only on an explicit Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _handle?.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// Matches the shape of the native read, write and device-control calls; the return value
        /// is a Win32 error code, not a boolean.
        /// </summary>
        private delegate int FileReadOrWrite(
            SafeHandle handle,
            IntPtr buffer,
            uint numBytes,
            out uint numActualBytes,
            IntPtr overlapped);
    }
}
