/*
 * Write target for raw blocks: callers take an async lock, then write byte ranges from unmanaged
 * memory at byte offsets.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ralrelia.Guest.Core.BlockDevices.Interfaces
{
    public interface IBlockDestination
    {
        Task<IDisposable> Lock(CancellationToken ct);

        Task<uint> Write(IntPtr buffer, long offset, uint size, CancellationToken ct);
    }
}
