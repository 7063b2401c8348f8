using System;

namespace Uni.Core.Interfaces
{
    public enum FileLockType
    {
        Shared,
        Exclusive,
    }

    /// <summary>
    /// Locks a range of an open file; disposing the result unlocks it. A null length locks to the
    /// end.
    /// </summary>
    public interface IFileLockingService
    {
        IDisposable Aquire(IntPtr fileHandle, FileLockType type, long offset = 0, long? length = null);
    }
}
