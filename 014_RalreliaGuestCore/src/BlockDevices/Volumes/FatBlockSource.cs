/*
 * Presents a FAT volume as a sequence of blocks. It reads the boot sector to find where the data
 * region starts, reports every block before that point as used, and maps the used cluster numbers
 * from the cluster service onto block indices. Initialize uses sector-sized blocks, or
 * cluster-sized blocks when the data region starts on a whole cluster. The two offset fields are
 * set only in Initialize, which runs lazily on the first read of BlockSize, TotalBlocks or
 * FreeBlocks. One of those must therefore be read before EnumerateUsedBlocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Uni.Core.Adapters.ioc.Castle.Facilities.Injectable;
using Uni.Core.Adapters.ioc.Castle.Facilities.PropertyInjection;
using Uni.Core.Adapters.ioc.Castle.Facilities.UriResolution;
using Ralrelia.Guest.Core.BlockDevices.Interfaces;
using Ralrelia.Guest.Core.Components.Interfaces;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Nt;
using Ralrelia.Guest.Core.Services.Nt.Internal;
using Ralrelia.Guest.Core.Utilities;

namespace Ralrelia.Guest.Core.BlockDevices.Volumes
{
    [UriScheme("fat")]
    [UriScheme("fat16")]
    [UriScheme("fat32")]
    internal class FatBlockSource : FileSystemBlockSource
    {
        /// <summary>
        /// Index of the first data block: a count of sectors, or a count of clusters after
        /// Initialize switches to cluster-sized blocks.
        /// </summary>
        private long _dataOffset;
        /// <summary>
        /// Number of blocks in one cluster; this is 1 once blocks are cluster-sized.
        /// </summary>
        private int _blocksPerCluster;

        private readonly IFileSystemClusterService _fileSystemClusterService;

        public FatBlockSource(IFileSystemClusterService fileSystemClusterService)
        {
            _fileSystemClusterService = fileSystemClusterService;
        }

        public override IEnumerable<long> EnumerateUsedBlocks()
        {
            // Blocks 0 through _dataOffset - 1 hold the reserved, table and root directory areas,
            // and all of them count as used. Enumerable.Range needs an int, so the offset is cast
            // here.
            return Enumerable.Range(0, (int) _dataOffset).Select(i => (long) i)
                .Concat(_fileSystemClusterService.EnumerateUsedClusters(Volume).SelectMany(ClusterBlocks));
        }

        protected internal override BlockInfo Initialize(FsFullSizeInformation fsSizeInfo)
        {
            // Reads through Read, and so through Volume, which opens the volume if it is not open
            // yet.
            _dataOffset = GetDataSectorOffset(fsSizeInfo.BytesPerSector);
            _blocksPerCluster = (int) fsSizeInfo.SectorsPerAllocationUnit;

            // Sector-sized geometry: the total is the pre-data sectors plus clusters × sectors per
            // cluster, and the free count is free clusters × sectors per cluster. Example: a data
            // offset of 6 with 8 sectors per cluster is not a whole cluster, so blocks stay at 512
            // bytes.
            var blockInfo = new BlockInfo(
                fsSizeInfo.BytesPerSector,
                _dataOffset + ((long) fsSizeInfo.TotalAllocationUnits) * fsSizeInfo.SectorsPerAllocationUnit,
                (long) fsSizeInfo.ActualAvailableAllocationUnits * (long) fsSizeInfo.SectorsPerAllocationUnit);

            // When the data region starts on a cluster boundary, every block can be one cluster.
            // Example: offset 32 sectors with 8 sectors per cluster gives _dataOffset 4, a block
            // size of 4096, and total blocks (32 + T×8)/8 = 4 + T.
            if (_dataOffset%fsSizeInfo.SectorsPerAllocationUnit == 0)
            {
                _dataOffset /= fsSizeInfo.SectorsPerAllocationUnit;
                _blocksPerCluster = 1;

                blockInfo = new BlockInfo(blockInfo.BlockSize*fsSizeInfo.SectorsPerAllocationUnit, blockInfo.TotalBlocks/fsSizeInfo.SectorsPerAllocationUnit, (long) fsSizeInfo.ActualAvailableAllocationUnits);
            }

            return blockInfo;
        }

        /// <summary>
        /// Reads sector 0 and adds up the reserved sectors, all copies of the table and the root
        /// directory sectors to give the sector where cluster data begins.
        /// </summary>
        internal virtual long GetDataSectorOffset(uint bytesPerSector)
        {
            using (var data = new PageBuffer(bytesPerSector))
            {
                using (var ptr = data.GetPointer())
                    Read(ptr.Value, 0, bytesPerSector, CancellationToken.None).GetAwaiter().GetResult();

                // Example: 32 reserved sectors, 2 tables of 100 sectors and 512 root entries on
                // 512-byte sectors give 32 + 200 + 32 = 264.
                var reservedSectorCount = data.ReadUnsignedShort(Offsets.ReservedSectors);
                var tableCount = data.ReadByte(Offsets.TableCount);
                var rootDirEntryCount = data.ReadUnsignedShort(Offsets.RootDirectoryEntryCount);
                // The 16-bit table size is zero when it does not fit, and the 32-bit field at
                // offset 36 is read instead.
                uint sectorsPerTable = data.ReadUnsignedShort(Offsets.SectorsPerTable);

                if (sectorsPerTable == 0)
                    sectorsPerTable = data.ReadUnsignedInt(Offsets.SectorsPerTableEx);

                // Each root directory entry is 32 bytes. A partial last sector counts as a whole
                // sector.
                return reservedSectorCount + tableCount*sectorsPerTable + (32*rootDirEntryCount + bytesPerSector - 1)/bytesPerSector;
            }
        }

        /// <summary>
        /// Cluster c covers blocks _dataOffset + c×_blocksPerCluster onward. Example: offset 264
        /// with 8 blocks per cluster maps cluster 3 to blocks 288 through 295.
        /// </summary>
        private IEnumerable<long> ClusterBlocks(long cluster)
        {
            return Enumerable.Range(0, _blocksPerCluster).Select(s => _dataOffset + cluster*_blocksPerCluster + s);
        }

        /// <summary>
        /// Byte positions of the boot sector fields read in GetDataSectorOffset.
        /// </summary>
        internal static class Offsets
        {
            public const int ReservedSectors = 14;
            public const int TableCount = 16;
            public const int RootDirectoryEntryCount = 17;
            public const int SectorsPerTable = 22;
            public const int SectorsPerTableEx = 36;
        }
    }
}
