/*
 * Presents a physical disk as a block source counted in its sector size. The constructor opens the
 * device read-only, reads sector size and capacity from VDS, and builds an object-manager prefix
 * used to address each partition as a volume. EnumerateUsedBlocks walks the disk extents. Data,
 * OEM and ESP partitions are resolved to volume sources whose used blocks are rescaled to sectors
 * and shifted by the partition start. Free and MSR extents are skipped, and any other extent type
 * counts as fully used. FreeBlocks follows the same extent rules, computed once on first use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Uni.Core.Adapters.ioc.Castle.Facilities.UriResolution;
using Uni.Core.Base;
using Uni.Core.Lifecycle;
using Ralrelia.Guest.Core.BlockDevices.Interfaces;
using Ralrelia.Guest.Core.Components.Interfaces;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Nt;
using Ralrelia.Guest.Core.Services.Vds;
using Ralrelia.Guest.Core.Services.Vds.Enums;
using Ralrelia.Guest.Core.Services.Vds.Interfaces;
using Ralrelia.Guest.Core.Services.Vds.Structs;
using Ralrelia.Guest.Core.Utilities;

namespace Ralrelia.Guest.Core.BlockDevices
{
    [UriScheme(DeviceUri.DiskScheme)]
    public sealed class DiskBlockSource : IBlockSource, IDisposable
    {
        private readonly IUriResolver _uriResolver;
        private ScopedAction<IOverlappedFile> _handle;
        private readonly VdsDisk _disk;
        private readonly string _partitionObjectPrefix;
        /// <summary>
        /// Lazy so the extent walk and the volume resolution run only on the first FreeBlocks read,
        /// and the result is cached after that.
        /// </summary>
        private readonly Lazy<long> _freeBlocks;

        // ReSharper disable once TooManyDependencies
        public DiskBlockSource(
            Uri uri,
            IOverlappedFileFactory fileFactory,
            IVdsUtility vds,
            IUriResolver uriResolver,
            INtObjectManager objectManager)
        {
            _uriResolver = uriResolver;
            var path = DeviceUri.ToLocalPath(uri);
            _handle = ScopedAction.Create(
                fileFactory.Create(path, FileAccess.Read, FileShare.ReadWrite, FileMode.Open, FileAttributes.Normal),
                fileFactory.Release);

            _disk = vds.GetDiskByDevicePath(path);

            var properties = vds.GetDiskByDevicePath(path).GetProperties();
            BlockSize = properties.BytesPerSector;
            // Example: 512-byte sectors and a Size of 1,000,000,000 give 1,953,125 blocks; any
            // partial sector is dropped by the integer division.
            TotalBlocks = (long)(properties.Size / properties.BytesPerSector);

            // Path.GetDirectoryName drops the last component of the disk object's link target, so
            // a target "\A\B" yields the prefix "GLOBALROOT\A\Partition", to which a partition
            // number is later appended.
            _partitionObjectPrefix =
                $@"GLOBALROOT{Path.GetDirectoryName(objectManager.GetObjectInfo(_disk.GetProperties().Name).LinkTarget)}\Partition";

            _freeBlocks = new Lazy<long>(GetFreeBlocks);
        }

        public uint BlockSize { get; }
        public long TotalBlocks { get; }
        public long FreeBlocks => _freeBlocks.Value;

        public IEnumerable<long> EnumerateUsedBlocks()
        {
            foreach (var extent in _disk.EnumerateExtents())
            {
                switch (extent.Type)
                {
                    case DiskExtentType.Data:
                    case DiskExtentType.Oem:
                    case DiskExtentType.Esp:
                        // Each volume source is resolved for one extent and disposed when its
                        // blocks are exhausted, or when the consumer stops iterating early.
                        using (var volume = GetVolumeSource(extent))
                        {
                            // Example: an extent at byte 1,048,576 on 512-byte sectors starts at
                            // block 2048, so volume block 10 is reported as disk block 2058.
                            var extentBlock = (long)(extent.Offset / BlockSize);
                            // Rescales volume blocks to the disk sector size; this throws
                            // ArgumentException when one size is not a multiple of the other.
                            foreach (var block in volume.Value.EnumerateUsedBlocksOfSize(BlockSize))
                            {
                                yield return extentBlock + block;
                            }
                        }

                        break;
                    case DiskExtentType.Free:
                    case DiskExtentType.Msr:
                        break;
                    default:
                        // One block per sector from the extent start to its end, because
                        // unrecognised extents are treated as entirely in use.
                        for (var offset = extent.Offset; offset < extent.Offset + extent.Size; offset += BlockSize)
                        {
                            yield return (long)offset / BlockSize;
                        }

                        break;
                }
            }
        }

        public Task<uint> Read(IntPtr buffer, long offset, uint size, CancellationToken ct)
        {
            return _handle.Value.Read(buffer, offset, size, ct);
        }

        public void Dispose()
        {
            _handle?.Dispose();
            _handle = null;
        }

        private long GetFreeBlocks()
        {
            long free = 0;
            foreach (var extent in _disk.EnumerateExtents())
            {
                switch (extent.Type)
                {
                    case DiskExtentType.Free:
                    case DiskExtentType.Msr:
                        // Free space and the MSR count entirely as free, matching their omission
                        // from EnumerateUsedBlocks.
                        free += (long)extent.Size / BlockSize;
                        break;
                    case DiskExtentType.Data:
                    case DiskExtentType.Oem:
                    case DiskExtentType.Esp:
                        using (var volume = GetVolumeSource(extent))
                        {
                            // Converts volume blocks to disk sectors by the size ratio. Example:
                            // 4096-byte volume blocks on 512-byte sectors multiply by 8, so 100
                            // free blocks add 800.
                            free += (long)(volume.Value.FreeBlocks * (volume.Value.BlockSize / BlockSize));
                        }

                        break;
                }
            }

            return free;
        }

        private ResultHolder<IUriResolver, IBlockSource> GetVolumeSource(DiskExtent extent)
        {
            // Finds the partition whose offset equals the extent offset and resolves its number
            // under the prefix as a volume-scheme URI. First throws InvalidOperationException when
            // no partition matches. The holder returns the resolved source to the resolver when
            // disposed.
            return _uriResolver.ScopeResultOf(
                r => r.Resolve<IBlockSource>(new UriBuilder
                {
                    Scheme = DeviceUri.VolumeScheme,
                    Path =
                        $@"{_partitionObjectPrefix}{_disk.EnumeratePartitions().First(p => p.ullOffset == extent.Offset).ulPartitionNumber}"
                }.Uri));
        }
    }
}
