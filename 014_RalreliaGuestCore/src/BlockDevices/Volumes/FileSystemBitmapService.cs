/*
 * Pages through a volume's allocation bitmap with the GetVolumeBitmap control code, filling a
 * long[] buffer that the caller supplies. Each fill yields where the bitmap data starts in the
 * buffer and the last cluster it covers. The next request starts at the cluster after that one and
 * repeats while the call reports more data. The same buffer is overwritten on every step, so the
 * consumer must finish with it before advancing the enumerator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralrelia.Guest.Core.Components.Interfaces;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Nt;

namespace Ralrelia.Guest.Core.BlockDevices.Volumes
{
    internal class FileSystemBitmapService : IFileSystemBitmapService
    {
        /// <summary>
        /// The first two longs of the buffer hold the starting cluster and the bitmap length, and
        /// the bitmap bits follow them.
        /// </summary>
        private static class BufferHeader
        {
            public const int Size = 2;

            public static class Offsets
            {
                public const int StartingLcn = 0;
                public const int BitmapSize = 1;
            }
        }

        public IEnumerable<BitmapBufferInfo> EnumerateBitmap(IOverlappedFile volume, long[] buffer)
        {
            // Each long after the header holds 64 cluster bits. Example: a 512-long buffer covers
            // (512 - 2) × 64 = 32640 clusters.
            var numClusterInBuff = (buffer.Length - BufferHeader.Size)*8*8;
            long startingLcn = 0;
            bool hasMore;
            do
            {
                hasMore = FillBitmapBuffer(volume, buffer, startingLcn);
                var returnedStartingLcn = buffer[(int)BufferHeader.Offsets.StartingLcn];
                var bitmapSize = buffer[(int)BufferHeader.Offsets.BitmapSize];

                // The last cluster is capped at the buffer's capacity. Example: start 0 with a
                // bitmap of 100000 clusters gives last 32639, and the next request starts at
                // 32640.
                var info = new BitmapBufferInfo((int) (startingLcn - returnedStartingLcn + BufferHeader.Size), returnedStartingLcn + Math.Min(bitmapSize, numClusterInBuff) - 1);
                yield return info;

                startingLcn =  info.LastClusterInBuffer + 1;
            } while (hasMore);
        }

        private unsafe bool FillBitmapBuffer(IOverlappedFile volume, long[] buffer, long startingCluster)
        {
            fixed (long* pbmap = &buffer[0])
            {
                // The input buffer is the address of the local startingCluster, so the request
                // begins at that cluster.
                var result = volume.SynchronousIoctl(DeviceControlCodes.GetVolumeBitmap, new IntPtr(&startingCluster), sizeof(long), new IntPtr(pbmap), (uint) (buffer.Length*sizeof(long)), out var _);
                switch (result)
                {
                    case Win32ErrorCodes.ErrorSuccess:
                    // ErrorMoreData still means the buffer was filled, and it tells the loop to
                    // request again. Any other code is thrown as a Win32Exception.
                    case Win32ErrorCodes.ErrorMoreData:
                        return result == Win32ErrorCodes.ErrorMoreData;

                    default:
                        throw new global::System.ComponentModel.Win32Exception(result);
                }
            }
        }
    }
}
