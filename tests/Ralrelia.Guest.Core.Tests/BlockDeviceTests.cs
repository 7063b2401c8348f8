using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Castle.Windsor;
using Ralrelia.Guest.Core.BlockDevices;
using Ralrelia.Guest.Core.BlockDevices.Interfaces;
using Ralrelia.Guest.Core.BlockDevices.Volumes;
using Ralrelia.Guest.Core.Components.Interfaces;
using Ralrelia.Guest.Core.Installers;
using Xunit;

namespace Ralrelia.Guest.Core.Tests
{
    public class BlockDeviceTests
    {
        /// <summary>
        /// A volume that only answers for its cluster bitmap.
        /// </summary>
        private class BitmapVolume : IOverlappedFile
        {
            private readonly HashSet<long> _used;
            private readonly long _clusters;

            public BitmapVolume(long clusters, IEnumerable<long> used)
            {
                _clusters = clusters;
                _used = new HashSet<long>(used);
            }

            /// <summary>
            /// Every member but the bitmap control throws, so the test fails if the cluster service
            /// reads or writes the volume by any other path.
            /// </summary>
            public SafeHandle Handle => throw new NotSupportedException();
            public Task<uint> Read(IntPtr buffer, long offset, uint size, CancellationToken ct) => throw new NotSupportedException();
            public Task<uint> Write(IntPtr buffer, long offset, uint size, CancellationToken ct) => throw new NotSupportedException();
            public Task SimpleIoctl(uint code, CancellationToken cancellationToken) => throw new NotSupportedException();

            /// <summary>
            /// Answers whatever control code comes in with the bitmap, ignoring the code and the
            /// input size.
            /// </summary>
            public int SynchronousIoctl(uint code, IntPtr inBuffer, uint inBufferSize, IntPtr outBuffer, uint outBufferSize, out uint bytesReturned) =>
                ImageFile.VolumeBitmap(_used.Contains, _clusters, inBuffer, outBuffer, outBufferSize, out bytesReturned);
        }

        /// <summary>
        /// Eleven used 512-byte blocks (0 to 9 and 20) out of 64, so FreeBlocks is 64 - 11 = 53.
        /// </summary>
        private class SectorSource : IBlockSource
        {
            public uint BlockSize => 512;
            public long TotalBlocks => 64;
            public long FreeBlocks => 53;
            public IEnumerable<long> EnumerateUsedBlocks() => Enumerable.Range(0, 10).Select(b => (long)b).Concat(new[] {20L});
            public Task<uint> Read(IntPtr buffer, long offset, uint size, CancellationToken ct) => throw new NotSupportedException();
        }

        [Fact]
        public void UsedClustersAreReadFromTheVolumeBitmapAcrossBuffers()
        {
            var container = new WindsorContainer();
            container.Install(new BlockDeviceInstaller());
            // One bitmap buffer holds 32640 clusters; the volume needs three, the last one part
            // full.
            var used = new long[] {0, 7, 8, 63, 64, 4000, 32639, 32640, 32647, 65281, 70000, 70001};

            var clusters = container.Resolve<IFileSystemClusterService>().EnumerateUsedClusters(new BitmapVolume(70002, used));

            // The expected list is ascending with no repeats, so the service must return clusters
            // in order and once each.
            Assert.Equal(used, clusters);
        }

        [Fact]
        public void UsedBlocksMapToLargerBlocksByTheirOffset()
        {
            // Eight sectors make a 4096-byte block: sectors 0 to 7 give block 0, sectors 8 and 9
            // give block 1, and sector 20 (byte 10240) gives block 2.
            Assert.Equal(new long[] {0, 1, 2}, new SectorSource().EnumerateUsedBlocksOfSize(4096));
        }
    }
}
