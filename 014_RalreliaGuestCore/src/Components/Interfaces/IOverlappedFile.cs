/*
 * Handle abstraction for async reads and writes at offsets into unmanaged memory, plus async and
 * synchronous device control calls. The factory creates these files, and through IRelease it also
 * takes them back.
 */
using System;
using System.IO;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Uni.Core.Lifecycle;

namespace Ralrelia.Guest.Core.Components.Interfaces
{
    public interface IOverlappedFile
    {
        SafeHandle Handle { get; }

        Task<uint> Read(IntPtr buffer, long offset, uint size, CancellationToken ct);

        Task<uint> Write(IntPtr buffer, long offset, uint size, CancellationToken ct);

        Task SimpleIoctl(uint code, CancellationToken cancellationToken);

        /// <summary>
        /// Returns a Win32 error code rather than throwing. Callers compare it against codes such
        /// as ErrorSuccess and ErrorMoreData.
        /// </summary>
        int SynchronousIoctl(uint code, IntPtr inBuffer, uint inBufferSize, IntPtr outBuffer, uint outBufferSize,
            out uint bytesReturned);
    }

    public interface IOverlappedFileFactory : IRelease
    {
        IOverlappedFile Create(string path, FileAccess access, FileShare share, FileMode mode,
            FileAttributes attributes = FileAttributes.Normal,
            FileOptions options = FileOptions.None);
    }
}
