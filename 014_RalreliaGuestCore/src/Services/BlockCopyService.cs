/*
 * Copies only the used blocks of one block device onto the same offsets of another, addressed
 * either by URI or by a volume path. Clone resolves the source and destination, locks the
 * destination and leases buffers from a pool of four 1 MiB page buffers. EnumerateUsedBlockRanges
 * merges consecutive used block indices into ranges that each fit one buffer, and each range
 * becomes a CopyBlocks task. When no buffer is free, ProcessCompletedBlockCopy waits for a
 * finished task, returns its buffer and reports progress, so at most four copies run at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Uni.Core.Adapters.ioc.Castle.Facilities.UriResolution;
using Uni.Core.Base.Interfaces;
using Uni.Core.Interfaces;
using Uni.Core.Lifecycle;
using Ralrelia.Guest.Core.BlockDevices.Interfaces;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.Core.Utilities;

namespace Ralrelia.Guest.Core.Services
{
    public class BlockCopyService : IBlockCopyService
    {
        /// <summary>
        /// One buffer holds 1 MiB. Divided by the block size this gives the blocks per range; for
        /// example, 4096-byte blocks give 256.
        /// </summary>
        private const int BufferSize = 1048576;
        /// <summary>
        /// The pool size caps how many read/write tasks can be in flight.
        /// </summary>
        private const int MaxBuffers = 4;
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        private readonly ITaskUtil _taskUtil;
        private readonly IResourcePoolFactory _resourcePoolFactory;
        private readonly IUriResolver _uriResolver;

        public BlockCopyService(ITaskUtil taskUtil, IResourcePoolFactory resourcePoolFactory, IUriResolver uriResolver)
        {
            _taskUtil = taskUtil;
            _resourcePoolFactory = resourcePoolFactory;
            _uriResolver = uriResolver;
        }

        private Uri VolumePathToUri(string path)
        {
            return UriPattern.IsMatch(path)
                ? new Uri(path): new UriBuilder {Scheme = DeviceUri.VolumeScheme,Path = path.TrimStart('\\','.','?' )}.Uri;
        }

        public Task Clone(string sourcePath, string destPath, CancellationToken cancellationToken,IProgress<int> progress)
        {
            return Clone(VolumePathToUri(sourcePath), VolumePathToUri(destPath), cancellationToken, progress);
        }

        public async Task Clone(Uri sourceUri,Uri destUri, CancellationToken cancellationToken, IProgress<int> progress)
        {
            using (var src = _uriResolver.ScopeResultOf(x => x.Resolve<IBlockSource>(sourceUri)))
            using (var dest = _uriResolver.ScopeResultOf(x => x.Resolve<IBlockDestination>(destUri)))
            using (await dest.Value.Lock(cancellationToken))
            using (var bufferPool =
                _resourcePoolFactory.ScopeResultOf(
                    x => x.Create<PageBuffer>(Enumerable.Range(0, MaxBuffers).Select(i => new PageBuffer(BufferSize)))))
            {
                var tasks = new Dictionary<Task, Tuple<IDisposableValue<PageBuffer>, uint>>();
                // Only allocated blocks count. For example, 1000 total blocks, 200 free and
                // 4096-byte blocks give 3,276,800 bytes.
                var totalBytesToWrite=(src.Value.TotalBlocks - src.Value.FreeBlocks) * src.Value.BlockSize;

                var bytesWritten = 0L;
                Log.InfoFormat("Cloning {2} bytes from {0} to {1}.", sourceUri, destUri,totalBytesToWrite);
                try
                {
                    foreach (var blocks in EnumerateUsedBlockRanges(src.Value, BufferSize / (int)src.Value.BlockSize))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var offset = blocks.Item1 * src.Value.BlockSize;
                        var size = blocks.Item2 * src.Value.BlockSize;
                        IDisposableValue <PageBuffer > buffer;
                        // When all buffers are leased, finished copies are drained one at a time
                        // until a buffer comes back to the pool.
                        while ((buffer=bufferPool.Value.TryLeaseResource()) == null)
                        {
                            // The completed range's size is added to the running byte count only
                            // after progress has been reported from the old count plus that size.
                            var cursor=bytesWritten;
                            var writtenLessSkipped = await ProcessCompletedBlockCopy(tasks, progress, bytesWritten, totalBytesToWrite);
                            bytesWritten = cursor + writtenLessSkipped;
                        }
                        // Each task is stored with its leased buffer and byte count, so that when
                        // it completes the buffer can be released and its bytes counted.
                        tasks.Add(CopyBlocks(src.Value, dest.Value, offset, size, buffer.Value, cancellationToken), Tuple.Create(buffer, size));
                    }
                    // After all ranges are queued, the remaining in-flight copies are drained so
                    // every buffer is returned and all progress is reported.
                    while (tasks.Count > 0)
                    {
                        var cursor=bytesWritten;
                        var writtenLessSkipped = await ProcessCompletedBlockCopy(tasks, progress, bytesWritten, totalBytesToWrite);
                        bytesWritten = cursor + writtenLessSkipped;
                    }
                }
                catch (Exception e)
                {
                    Log.ErrorFormat("Error cloning {0} to {1}: {2}", sourceUri, destUri, e);
                    throw;
                }
                finally
                {
                    // Waits for all outstanding tasks even after an error or cancellation, so that
                    // buffers and volumes are not released while copies still use them. Then a
                    // cancellation is raised even if WhenAll itself threw.
                    try
                    {
                        await _taskUtil.WhenAll(tasks.Keys);
                    }
                    finally
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                }
                Log.InfoFormat("Finished cloning {0} to {1}.  Releasing volumes.", sourceUri, destUri);
            }
        }

        /// <summary>
        /// The finished task is removed and its buffer returned before the task is awaited, so a
        /// failed copy still frees its buffer before its exception surfaces. Example: 1,048,576
        /// bytes already written plus a 1,048,576-byte range out of 4,194,304 reports 50.
        /// </summary>
        private async Task<uint> ProcessCompletedBlockCopy(Dictionary<Task, Tuple<IDisposableValue<PageBuffer>, uint>> tasks, IProgress<int> progress, long bytesWritten, long totalBytesToWrite)
        {
            var finishedTask = await _taskUtil.WhenAny(tasks.Keys);
            var results = tasks[finishedTask];
            tasks.Remove(finishedTask);

            results.Item1.Dispose();
            await finishedTask;
            progress?.Report((int)((bytesWritten + results.Item2) * 100 / totalBytesToWrite));
            return results.Item2;
        }

        private static readonly Regex UriPattern = new Regex(@"^\w+://");
        /// <summary>
        /// Pins the buffer memory for the native read and write. A short read or a short write
        /// raises an IOException.
        /// </summary>
        private async Task CopyBlocks(IBlockSource src, IBlockDestination dest, long offset, uint size, PageBuffer buffer, CancellationToken cancellationToken)
        {
            using (var bufferPtr = buffer.GetPointer())
            {
                if ((await src.Read(bufferPtr.Value, offset, size, cancellationToken)) != size)
                    throw new IOException("Failed to read all block bytes");

                if ((await dest.Write(bufferPtr.Value, offset, size, cancellationToken)) != size)
                    throw new IOException("Failed to write all block bytes");
            }
        }
        
        /// <summary>
        /// Merges runs of consecutive indices. For example, 5,6,7,10 with a maximum of 256 yields
        /// (5,3) and (10,1), while a maximum of 2 splits 5,6,7 into (5,2) and (7,1). A source with
        /// no used blocks yields nothing. Count is reset to 0 and then incremented, so each new
        /// range starts at 1.
        /// </summary>
        private IEnumerable<Tuple<long, uint>> EnumerateUsedBlockRanges(IBlockSource source, int maxBlocksPerRange)
        {
            using (var e = source.EnumerateUsedBlocks().GetEnumerator())
            {
                if (!e.MoveNext())
                    yield break;
                var index = e.Current;
                var count = 1u;
                while (e.MoveNext())
                {
                    if (count == maxBlocksPerRange || e.Current != index + count)
                    {
                        yield return Tuple.Create(index, count);
                        index = e.Current;
                        count = 0;
                    }
                    count++;
                }
                yield return Tuple.Create(index, count);
            }
        }

    }
}
