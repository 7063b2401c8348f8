/*
 * Grows an existing user layer in two steps. ExpandDisk sets the virtual disk's size to its
 * configured size, but only when the size service accepts that value and it exceeds the current
 * size. It reports the old and new sizes in a UserLayerExpandDiskResult and converts any exception
 * into a warning and a not-expanded result. ExpandPartitionAndVolume extends the disk's first
 * volume into the free extent that directly follows its first extent, such as space ExpandDisk
 * added. It logs failures instead of throwing them.
 */
using System;
using System.Linq;
using Ralrelia.Guest.Core.Services.Vds;
using Ralrelia.Guest.Core.Services.Vds.Interfaces;
using Ralrelia.Guest.Core.Services.Vds.Structs;
using Ralrelia.Guest.Core.Services.VirtualDisks;
using log4net;
using System.Reflection;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    /// <summary>
    /// The size fields stay 0 in every result where DiskWasExpanded is false.
    /// </summary>
    public class UserLayerExpandDiskResult
    {
        public bool DiskWasExpanded;
        public ulong PreviousSizeInBytes;
        public ulong NewSizeInBytes;
    }

    public class UserLayerExpandService : IUserLayerExpandService
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly IVdsUtility _vdsUtility;
        private readonly IUserLayerSizeService _userLayerSizeService;

        public UserLayerExpandService(IVdsUtility vdsUtility, IUserLayerSizeService userLayerSizeService)
        {
            _vdsUtility = vdsUtility;
            _userLayerSizeService = userLayerSizeService;
        }

        public UserLayerExpandDiskResult ExpandDisk(IVirtualDiskHolder diskHolder)
        {
            // These values are set up front so the catch block can always log something. The
            // placeholder path shows up if reading Disk throws first.
            ulong previousSize = 0, currentSize = 0;
            var filePath = "filepath not set";
            try
            {
                previousSize = diskHolder.Disk.VirtualSize;
                filePath = diskHolder.Disk.FilePath;
                // The check is made on the configured (requested) size, not on the current virtual
                // size.
                if (!_userLayerSizeService.IsProposedUserLayerSizeValid(diskHolder.Disk.ConfiguredSize))
                {
                    Log.WarnFormat("User layer new size of {0}GB is outside the valid range of {1}GB..{2}GB - not expanding",
                        diskHolder.Disk.ConfiguredSize, 10ul, 2010ul);
                    // Puts the rejected configured size back to the current size before reporting
                    // no expansion.
                    diskHolder.Disk.ConfiguredSize = previousSize;
                    return new UserLayerExpandDiskResult()
                    {
                        DiskWasExpanded = false
                    };
                }

                Log.InfoFormat($"User layer current size {previousSize}, configured size {diskHolder.Disk.ConfiguredSize}, {(diskHolder.Disk.ConfiguredSize > previousSize ? "" : "not ")}expanding");
                // The disk only ever grows. With a previous size of 10 GiB and a configured size
                // of 20 GiB, VirtualSize becomes 20 GiB. A configured size of 10 GiB or 5 GiB
                // falls through to the not-expanded result.
                if (diskHolder.Disk.ConfiguredSize > previousSize)
                {
                    diskHolder.Disk.VirtualSize = diskHolder.Disk.ConfiguredSize;
                    // Reading the size back from the disk makes the result report the size the
                    // disk actually took.
                    currentSize = diskHolder.Disk.VirtualSize;

                    Log.InfoFormat("Expanded user disk '{0}' from {1} to {2} ({3}) bytes", filePath, previousSize, currentSize, diskHolder.Disk.ConfiguredSize);
                    return new UserLayerExpandDiskResult()
                    {
                        DiskWasExpanded = true,
                        PreviousSizeInBytes = previousSize,
                        NewSizeInBytes = currentSize
                    };
                }
            }
            catch (Exception ex)
            {
                // Exceptions are swallowed here. currentSize is still 0 if the failure happened
                // before the resize.
                Log.WarnFormat("Failed expanding user disk '{0}' from {1} to {2} bytes, exception {3}", filePath, previousSize, currentSize, ex);
            }

            return new UserLayerExpandDiskResult()
            {
                DiskWasExpanded = false
            };
        }

        /// <summary>
        /// Runs ExpandVolume and logs any exception as an error without rethrowing it. The sizes in
        /// expandDiskResult are used only in that log message.
        /// </summary>
        public void ExpandPartitionAndVolume(IVirtualDiskHolder diskHolder, UserLayerExpandDiskResult expandDiskResult)
        {
            try
            {
                ExpandVolume(diskHolder);
            }
            catch (Exception expandException)
            {
                Log.ErrorFormat("Failed expanding partition and volume on disk '{0}' from {1} to {2} bytes: {3}",
                                diskHolder.Disk.PhysicalDevicePath,
                                expandDiskResult.PreviousSizeInBytes,
                                expandDiskResult.NewSizeInBytes,
                                expandException);
            }
        }

        /// <summary>
        /// Expand the NTFS volume to consume newly available space on the disk
        /// </summary>
        private void ExpandVolume(IVirtualDiskHolder diskHolder)
        {
            // Only the disk's first volume is extended. First throws when the disk has no volumes,
            // and the caller catches that.
            var physicalVolumePath = diskHolder.Disk.GetVolumes().First().Path;
            var volume = _vdsUtility.GetVolume(physicalVolumePath);
            var volumeProperties = volume.GetProperties();
            var fileSystemProperties = volume.GetFileSystemProperties();
            // File system size is the unit size times the unit count, for example 4096 × 2621440 =
            // 10737418240 bytes.
            var fileSystemSize = fileSystemProperties.AllocationUnitSize * fileSystemProperties.TotalAllocationUnits;

            Log.InfoFormat("Extending volume {0}, current size {1}, file system size {2}", physicalVolumePath, volumeProperties.Size, fileSystemSize);

            // Expand the NTFS volume into the free extent that directly follows it
            var disk = volume.GetPack().QueryDisks().First();
            var storagePool = volume.QueryPlexes().First();
            var existingExtent = storagePool.EnumerateExtents().First();
            // The free extent must start exactly where the volume's extent ends. First throws if
            // there is no adjacent free space.
            var freeExtent = disk.EnumerateFreeExtents().First(e => e.Offset == existingExtent.Offset + existingExtent.Size);

            // Requests the whole adjacent free extent as growth for member 0 of the volume's first
            // plex.
            var disksToExpand = new InputDisk()
            {
                DiskId = disk.GetProperties().Id,
                MemberIndex = 0,
                PlexId = storagePool.GetProperties().Id,
                Size = freeExtent.Size
            };

            var disks = new[] {disksToExpand};
            // Blocks until the extend finishes. The second argument matches the single-element
            // disks array.
            volume.Extend(disks, 1).GetAwaiter().GetResult();

            // Properties are read again so the log shows the sizes after the extend.
            volumeProperties = volume.GetProperties();
            fileSystemProperties = volume.GetFileSystemProperties();
            fileSystemSize = fileSystemProperties.AllocationUnitSize * fileSystemProperties.TotalAllocationUnits;

            Log.InfoFormat("After extending volume {0}, new size {1}, file system size {2}", physicalVolumePath, volumeProperties.Size, fileSystemSize);
        }
    }
}
