using System;
using Uni.Core.Base;
using Uni.Core.Interfaces;

namespace Uni.Core.Services
{
    /// <summary>
    /// Locks through the platform's calls, which a derived class makes.
    /// </summary>
    public abstract class FileLockingService : IFileLockingService
    {
        public IDisposable Aquire(IntPtr fileHandle, FileLockType type, long offset = 0, long? length = null)
        {
            // Both calls get the same offset and length, so the release covers exactly the range
            // that was locked.
            return new ScopedAction(() => Lock(fileHandle, type, offset, length), () => Release(fileHandle, offset, length));
        }

        protected abstract void Lock(IntPtr fileHandle, FileLockType type, long offset, long? length);

        /// <summary>
        /// length is null when the caller gave none, exactly as Lock received it.
        /// </summary>
        protected abstract void Release(IntPtr fileHandle, long offset, long? length);
    }
}
