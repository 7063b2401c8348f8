/*
 * Provides a fixed-size block of memory backed by a new memory-mapped file with a unique name. It
 * offers typed reads and writes at byte offsets and a scoped raw pointer for native I/O.
 */
using System;
using System.IO.MemoryMappedFiles;
using Uni.Core.Base;
using Uni.Core.Base.Interfaces;

namespace Ralrelia.Guest.Core.Utilities
{
    public class PageBuffer : IDisposable
    {
        private readonly MemoryMappedFile _mappedFile;
        private readonly MemoryMappedViewAccessor _accessor;

        public PageBuffer(long size)
        {
            Size = size;
            // A fresh GUID name keeps the mapping of each buffer distinct from every other.
            _mappedFile = MemoryMappedFile.CreateNew(Guid.NewGuid().ToString(), size);
            _accessor = _mappedFile.CreateViewAccessor();
        }

        public long Size { get; }

        /// <summary>
        /// AcquirePointer pins the view handle, and disposing the returned value releases it. Each
        /// pointer must therefore be disposed before the buffer itself is disposed. The pointer
        /// addresses the start of the view.
        /// </summary>
        public IDisposableValue<IntPtr> GetPointer()
        {
            unsafe
            {
                byte* ptr = null;
                _accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref ptr);
                return ScopedAction.Create(new IntPtr(ptr), p => _accessor.SafeMemoryMappedViewHandle.ReleasePointer());
            }
        }

        public int ReadArray<T>(long position, T[] array, int offset, int count) where T : struct
        {
            return _accessor.ReadArray(position,array,offset,count);
        }

        public void WriteArray<T>(long position, T[] array, int offset, int count) where T : struct
        {
            _accessor.WriteArray(position, array, offset, count);
        }

        public long ReadLong(long position)
        {
            return _accessor.ReadInt64(position);
        }

        public byte ReadByte(long position)
        {
            return _accessor.ReadByte(position);
        }

        public ushort ReadUnsignedShort(long position)
        {
            return _accessor.ReadUInt16(position);
        }

        public uint ReadUnsignedInt(long position)
        {
            return _accessor.ReadUInt32(position);
        }

        /// <summary>
        /// The view accessor is closed before the mapping it was created from.
        /// </summary>
        public void Dispose()
        {
            _accessor.Dispose();
            _mappedFile.Dispose();
        }
    }
}
