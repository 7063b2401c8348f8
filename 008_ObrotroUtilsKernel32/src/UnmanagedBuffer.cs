/*
 * Owns a block of HGlobal memory sized for a marshalled struct, with an 8-byte guard value written
 * just before and just after the usable bytes. The factories create empty or struct-filled
 * buffers, ToPtr and ToStructure move structs in and out at an offset, and ToByteArray copies out
 * the filled part. Size is fixed at construction, while Length counts the bytes holding data;
 * reads are bounded by Length and writes by Size. These methods and disposal call ValidateGuards,
 * which throws UnmanagedBufferGuardException when either guard has been overwritten.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Utils.Kernel32
{
    public class UnmanagedBufferGuardException : Exception
    {
        public UnmanagedBufferGuardException() { }
        public UnmanagedBufferGuardException(String message) : base(message) { }
    }

    public class UnmanagedBuffer : SafeDispose
    {
        /// <summary>
        /// _ptr is the usable start, 8 bytes past _frontGuardPtr, which is the address actually
        /// allocated and freed. All three stay zero when size is zero.
        /// </summary>
        readonly IntPtr _ptr = IntPtr.Zero;
        readonly IntPtr _frontGuardPtr = IntPtr.Zero;
        readonly IntPtr _rearGuardPtr = IntPtr.Zero;

        private readonly UInt32 _size;
        private UInt32 _length = 0;
        private bool _bSecureZeroMem;
        private readonly Int64 _guard;
        private readonly String _source;

        /// <summary>
        /// Sizes the buffer for T but leaves its bytes unset and Length at zero; the caller fills
        /// it, as NamedPipe's read does.
        /// </summary>
        static public UnmanagedBuffer Alloc<T>(T obj, MethodBase source) where T : struct
        {
            return new UnmanagedBuffer((uint)Marshal.SizeOf<T>(obj), source);
        }

        static public UnmanagedBuffer AllocCopy<T>(T obj, MethodBase source) where T : struct
        {
            UInt32 size = (uint)Marshal.SizeOf<T>(obj);

            UnmanagedBuffer retBuffer = new UnmanagedBuffer(size, source);
            if (retBuffer != null)
            {
                Marshal.StructureToPtr<T>(obj, retBuffer._ptr, false);
                // Length is set to the full size so that the whole struct counts as data, for
                // example for Write to send.
                retBuffer._length = size;
                retBuffer.ValidateGuards();
            }

            return retBuffer;
        }
        /// <summary>
        /// Lays out the struct followed directly by the array. An 8-byte struct and a 4-byte array
        /// give 12 bytes, with the array at offset 8 and Length 12.
        /// </summary>
        static public UnmanagedBuffer AllocCopy<T>(T obj, byte[] array, MethodBase source) where T : struct
        {
            UInt32 size = (uint)Marshal.SizeOf<T>(obj);
            uint total = size + (uint)array.Length;

            UnmanagedBuffer retBuffer = new UnmanagedBuffer(total, source);
            if (retBuffer != null)
            {
                IntPtr p = retBuffer._ptr;
                Marshal.StructureToPtr<T>(obj, p, false);
                p = IntPtr.Add(retBuffer._ptr, (int)size);
                Marshal.Copy(array, 0, p, array.Length);
                retBuffer._length = total;
                retBuffer.ValidateGuards();
            }

            return retBuffer;
        }

        public UnmanagedBuffer(UInt32 size, MethodBase source)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.TRACE, "Size={0}, threadID={1}", size, System.Threading.Thread.CurrentThread.ManagedThreadId);

            // Records the reflected type and name of the given method, used only in guard and size
            // error messages.
            _source = string.Format("{0}.{1}", source.ReflectedType.FullName, source.Name);
            _guard = 0xCCCCCCCC; // default
            trace.Log("Using guard of: {0:X}", _guard);

            _size = size;
            if (_size > 0)
            {
                try
                {
                    int totalSize = (int)_size;

                    if (0 != _guard)
                    {
                        // The two Int64 guards add 16 bytes. For size 16, 32 bytes are allocated,
                        // the usable area starts at base+8, and the rear guard sits at base+24.
                        totalSize += (2 * Marshal.SizeOf(typeof(Int64)));
                    }

                    _frontGuardPtr = Marshal.AllocHGlobal(totalSize);

                    if (0 != _guard)
                    {
                        Marshal.WriteInt64(_frontGuardPtr, _guard);
                        _rearGuardPtr = (IntPtr)(_frontGuardPtr.ToInt64() + _size + Marshal.SizeOf(typeof(Int64)));
                        Marshal.WriteInt64(_rearGuardPtr, _guard);
                    }

                    if (0 != _guard)
                    {
                        _ptr = (IntPtr)(_frontGuardPtr.ToInt64() + Marshal.SizeOf(typeof(Int64)));
                    }
                    else
                    {
                        _ptr = (IntPtr)(_frontGuardPtr.ToInt64());
                    }
                }
                catch (System.OutOfMemoryException ex)
                {
                    trace.Except(ex);
                }
            }

            trace.Exit("Pointer={0:X}, threadID={1}", _ptr.ToString(), System.Threading.Thread.CurrentThread.ManagedThreadId);
        }

        #region Properties
        public IntPtr Address { get { return _ptr; } }
        public UInt32 Size { get { return _size; } }
        /// <summary>
        /// The setter clamps to Size, so setting 100 on a 16-byte buffer gives 16.
        /// </summary>
        public UInt32 Length
        {
            get { return _length; }
            set { _length = Math.Min(value, _size); }
        }

        /// <summary>
        /// Checks the guards before reporting, so a corrupted buffer throws here rather than
        /// returning false.
        /// </summary>
        public bool Valid
        {
            get
            {
                ValidateGuards();
                return _size > 0 && _ptr != IntPtr.Zero;
            }
        }
        /// <summary>
        /// When true, disposal zeroes the usable bytes through Memory.SecureZeroMem before freeing
        /// them.
        /// </summary>
        public bool SecureZeroMem { get { return _bSecureZeroMem; } set { _bSecureZeroMem = value; } }
        #endregion

        /// <summary>
        /// Reads a T at index, bounded by Length rather than Size, so only bytes marked as data can
        /// be read. For example, Length 12 and index 4 leave 8 bytes, enough for an 8-byte T. On
        /// failure msg is left as a default T.
        /// </summary>
        public bool ToStructure<T>(UInt32 index, ref T msg) where T : struct
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.TRACE);

            bool ret = false;
            msg = new T();
            uint msgSize = (uint)Marshal.SizeOf<T>(msg);
            // An index beyond Length gives zero space instead of an unsigned wrap-around.
            uint sizeIndexRemaining = index > this._length ? 0 : this._length - index;
            if (msgSize > sizeIndexRemaining)
            {
                trace.Log(FunctionTraceLevel.ERROR, "Error, Allocate buffer too small - size={0}, space={1}, source={2}", msgSize, sizeIndexRemaining, _source);
            }
            else
            {
                Object obj = Marshal.PtrToStructure(_ptr + (int)index, typeof(T));
                if (obj != null)
                {
                    msg = (T)obj;
                    ret = true;
                }
            }
            ValidateGuards();

            trace.Exit();
            return ret;
        }

        /// <summary>
        /// Writes msg at index within Size and sets Length to the end of this write. Writing 8
        /// bytes at index 4 makes Length 12, whatever Length was before.
        /// </summary>
        public bool ToPtr<T>(T msg, UInt32 index) where T : struct
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.TRACE);
            bool ret = false;

            uint msgSize = (uint)Marshal.SizeOf<T>(msg);
            uint sizeIndexRemaining = index > this._size ? 0 : this._size - index;
            if (msgSize > sizeIndexRemaining)
            {
                trace.Log("Error Buffer too small - size={0}, space={1}, source={2}", msgSize, sizeIndexRemaining, _source);
            }
            else
            {
                Int64 ptr = _ptr.ToInt64() + index;
                Marshal.StructureToPtr<T>(msg, (IntPtr)ptr, false);
                _length = index + msgSize;
                ret = true;
            }
            ValidateGuards();

            trace.Exit();
            return ret;
        }

        /// <summary>
        /// Returns a copy of the first Length bytes, or an empty array when no data is held.
        /// </summary>
        public byte[] ToByteArray()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.TRACE);

            byte[] retArray = null;
            if (_ptr != IntPtr.Zero && _length > 0)
            {
                retArray = new byte[_length];
                Marshal.Copy(_ptr, retArray, 0, (int)_length);
            }
            else
            {
                retArray = new byte[0];
            }
            ValidateGuards();

            trace.Exit();
            return retArray;
        }

        /// <summary>
        /// A mismatch means something wrote past one end of the usable bytes; the exception text
        /// names the creating method through _source.
        /// </summary>
        private void ValidateGuards()
        {
            if (0 != _guard && _size > 0)
            {
                if (_guard != Marshal.ReadInt64(_frontGuardPtr))
                {
                    throw new UnmanagedBufferGuardException(String.Format("Invalid front guard of {0:X} @ memory location {1:X}. Expected {2:X}. Source={3}", Marshal.ReadInt64(_frontGuardPtr), _frontGuardPtr.ToInt64(), _guard, _source));
                }
                else if (_guard != Marshal.ReadInt64(_rearGuardPtr))
                {
                    throw new UnmanagedBufferGuardException(String.Format("Invalid rear guard of {0:X} @ memory location {1:X}. Expected {2:X}. Source={3}", Marshal.ReadInt64(_rearGuardPtr), _rearGuardPtr.ToInt64(), _guard, _source));
                }
            }
        }

        protected override void SafeDisposeObj(bool disposing)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.TRACE, "ThreadID={0}, disposing={1}, pointer={2:X}, size={3}", System.Threading.Thread.CurrentThread.ManagedThreadId, disposing, _frontGuardPtr.ToInt64(), _size);

            // The guards are checked before the memory is freed, so an overrun surfaces as an
            // exception at disposal.
            if (_frontGuardPtr != IntPtr.Zero)
            {
                ValidateGuards();
                try
                {
                    if (_bSecureZeroMem)
                    {
                        // Only the usable bytes are zeroed, not the guards.
                        Memory.SecureZeroMem(_ptr, _size);
                    }
                    Marshal.FreeHGlobal(_frontGuardPtr);
                }
                catch (System.Runtime.InteropServices.COMException ce)
                {
                    trace.Log(FunctionTraceLevel.INFO, "COMException: ThreadID={0}, zero mem={1}, pointer={2:X}, size={3}, source={4}, message={5}", System.Threading.Thread.CurrentThread.ManagedThreadId, _bSecureZeroMem, _frontGuardPtr.ToInt64(), _size, _source, ce.Message);
                    throw;
                }
                catch (Exception e)
                {
                    trace.Except(e);
                    trace.Log(FunctionTraceLevel.INFO, "ThreadID={0}, zero mem={1}, pointer={2:X}, size={3}, message={4}", System.Threading.Thread.CurrentThread.ManagedThreadId, _bSecureZeroMem, _frontGuardPtr.ToInt64(), _size, e.Message);
                    throw;
                }
            }

            // Length is cleared so that a disposed buffer reports no data.
            _length = 0;

            trace.Exit();
        }
    }
}
