/*
 * Implements byte-range file locking for FileLockingService with LockFileEx and UnlockFileEx. Lock
 * and Release both go through Perform, which calls the chosen operation through a shared delegate
 * type. Perform splits the 64-bit offset and length into 32-bit halves and puts the offset in a
 * NativeOverlapped. It throws Win32Exception when the operation returns nonzero.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Uni.Core.Interfaces;
using Uni.Core.Services;

namespace Ralrelia.Guest.Core.Services
{
    public class WindowsFileLockingService : FileLockingService
    {
        private readonly INativeMethods _nativeMethods;

        private delegate int LockOperationFunc(IntPtr handle, LockFileFlags flags, uint lenLow, uint lenHigh, ref NativeOverlapped overlapped);

        /// <summary>
        /// Splits a 64-bit value into its low and high 32 bits, so 0x100000010 gives Low 0x10 and
        /// High 1.
        /// </summary>
        private struct LargeUInt
        {
            public readonly uint Low;
            public readonly uint High;

            public LargeUInt(ulong value)
            {
                Low = (uint)value;
                High = (uint)(value >> 32);
            }
        }

        public WindowsFileLockingService(INativeMethods nativeMethods)
        {
            _nativeMethods = nativeMethods;
        }

        protected override void Lock(IntPtr fileHandle, FileLockType type, long offset, long? length)
        {
            // A shared lock passes no flags, and only Exclusive adds the exclusive-lock flag.
            Perform(LockOperation, fileHandle, type == FileLockType.Exclusive ? LockFileFlags.ExclusiveLock : LockFileFlags.None, offset, length);
        }

        /// <summary>
        /// UnlockFileEx needs the range to match an existing locked range exactly. Release must
        /// therefore get the same offset and length, including null, as the Lock it undoes.
        /// </summary>
        protected override void Release(IntPtr fileHandle, long offset, long? length)
        {
            Perform(UnlockOperation, fileHandle, LockFileFlags.None, offset, length);
        }

        private int LockOperation(IntPtr handle, LockFileFlags flags, uint lenLow, uint lenHigh, ref NativeOverlapped overlapped)
        {
            return _nativeMethods.LockFileEx(handle,
                flags,
                0,
                lenLow,
                lenHigh,
                ref overlapped);
        }

        private int UnlockOperation(IntPtr handle, LockFileFlags flags, uint lenLow, uint lenHigh, ref NativeOverlapped overlapped)
        {
            return _nativeMethods.UnlockFileEx(handle,
                0,
                lenLow,
                lenHigh,
                ref overlapped);
        }

        private static void Perform(LockOperationFunc op, IntPtr fileHandle, LockFileFlags flags, long offset, long? length)
        {
            var lOffset = new LargeUInt((ulong)offset);
            // A null length covers long.MaxValue bytes from the offset, which splits into Low
            // 0xFFFFFFFF and High 0x7FFFFFFF.
            var lLength = new LargeUInt((ulong)(length ?? long.MaxValue));

            var overlapped = new NativeOverlapped
            {
                EventHandle = IntPtr.Zero,
                OffsetLow = (int)lOffset.Low,
                OffsetHigh = (int)lOffset.High,
            };

            var err = op(fileHandle, flags, lLength.Low, lLength.High, ref overlapped);
            if (err != 0)
                throw new Win32Exception(err);
        }
    }
}
