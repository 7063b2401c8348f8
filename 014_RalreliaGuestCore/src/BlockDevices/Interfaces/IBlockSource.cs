/*
 * Read side of a block device: it reports the block size and block counts, lists the indices of
 * used blocks and reads byte ranges into unmanaged memory.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ralrelia.Guest.Core.BlockDevices.Interfaces
{
    public interface IBlockSource
    {
        uint BlockSize { get; }

        long TotalBlocks { get; }

        long FreeBlocks { get; }

        System.Collections.Generic.IEnumerable<long> EnumerateUsedBlocks();

        Task<uint> Read(IntPtr buffer, long offset, uint size, CancellationToken ct);
    }
}
