/*
 * Presents an NTFS volume as cluster-sized blocks, so each block index is a cluster number. The
 * used blocks are the used clusters from the cluster service, unchanged. The sizes come straight
 * from the full-size information.
 */
using System.Collections.Generic;
using Uni.Core.Adapters.ioc.Castle.Facilities.Injectable;
using Uni.Core.Adapters.ioc.Castle.Facilities.UriResolution;
using Ralrelia.Guest.Core.BlockDevices.Interfaces;
using Ralrelia.Guest.Core.Components.Interfaces;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Nt;
using Ralrelia.Guest.Core.Services.Nt.Internal;
using Ralrelia.Guest.Core.Utilities;

namespace Ralrelia.Guest.Core.BlockDevices.Volumes
{
    [UriScheme("ntfs")]
    internal class NtfsBlockSource : FileSystemBlockSource
    {
        private readonly IFileSystemClusterService _fileSystemClusterService;

        public NtfsBlockSource(IFileSystemClusterService fileSystemClusterService)
        {
            _fileSystemClusterService = fileSystemClusterService;
        }

        public override IEnumerable<long> EnumerateUsedBlocks()
        {
            return _fileSystemClusterService.EnumerateUsedClusters(Volume);
        }

        protected internal override BlockInfo Initialize(FsFullSizeInformation fsSizeInfo)
        {
            // Example: 512-byte sectors with 8 sectors per cluster give 4096-byte blocks, and the
            // total and free counts are cluster counts.
            return new BlockInfo(fsSizeInfo.BytesPerSector * fsSizeInfo.SectorsPerAllocationUnit, fsSizeInfo.TotalAllocationUnits, fsSizeInfo.ActualAvailableAllocationUnits);
        }
    }
}
