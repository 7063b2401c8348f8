/*
 * Turns a volume's allocation bitmap into a lazy, ascending sequence of used cluster numbers. It
 * fills a 512-long buffer page by page through the bitmap service and scans each page from its
 * first bitmap word. A whole zero word skips 64 clusters and a zero byte skips 8. Otherwise bits
 * are tested from low to high.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Uni.Core.Adapters.ioc.Castle.Facilities.Injectable;
using Ralrelia.Guest.Core.Components.Interfaces;
using Ralrelia.Guest.Core.Services.Nt;
using Ralrelia.Guest.Core.Utilities;

namespace Ralrelia.Guest.Core.BlockDevices.Volumes
{
    internal class FileSystemClusterService : IFileSystemClusterService
    {
        private const int BitmapBufferSize = 512;

        private readonly IFileSystemBitmapService _fileSystemBitmapService;

        public FileSystemClusterService(IFileSystemBitmapService fileSystemBitmapService)
        {
            _fileSystemBitmapService = fileSystemBitmapService;
        }

        public IEnumerable<long> EnumerateUsedClusters(IOverlappedFile volume)
        {
            // The number of the cluster whose bit is being examined; it carries on across pages
            // and is not reset.
            long cluster = 0;
            var buffer = new long[BitmapBufferSize];
            foreach (var info in _fileSystemBitmapService.EnumerateBitmap(volume, buffer))
            {
                // Stops at the end of the buffer or after the page's last cluster, so bits past
                // the end of the bitmap are never reported.
                for (var i = info.IndexOfFirstCluster;
                    i < buffer.Length && cluster <= info.LastClusterInBuffer;
                    i++)
                {
                    if (buffer[i] == 0)
                    {
                        cluster += 64;
                        continue;
                    }

                    // BitConverter uses the machine's byte order. On little-endian hardware byte 0
                    // holds the word's first 8 clusters, so a word of 5 yields clusters c and c +
                    // 2.
                    var clusterBytes = BitConverter.GetBytes(buffer[i]);
                    foreach (var clusterByte in clusterBytes)
                    {
                        if (clusterByte == 0)
                        {
                            cluster += 8;
                            continue;
                        }

                        // The byte mask shifts out to 0 after 8 steps, which ends the byte; the
                        // cluster check stops early on the page's last cluster.
                        byte mask = 1;
                        while (mask != 0 && cluster <= info.LastClusterInBuffer)
                        {
                            if ((clusterByte & mask) == mask)
                                yield return cluster;
                            mask <<= 1;
                            cluster++;
                        }
                    }
                }
            }
        }
    }
}
