using System.Collections.Generic;

namespace Ralrelia.Guest.Core.Services
{
    /// <summary>
    /// The partitions of a disk, as its drive layout lists them.
    /// </summary>
    public class DiskPartitionInfo
    {
        public IEnumerable<PartitionService.PartitionInformationEx> Partitions { get; set; }
    }

    public partial class PartitionService
    {
        /// <summary>
        /// Reads the partition entries that follow the DRIVE_LAYOUT_INFORMATION_EX header.
        /// </summary>
        private unsafe DiskPartitionInfo GetDiskPartitionInfo(DriveLayoutInformationEx* layout)
        {
            var first = (PartitionInformationEx*)(layout + 1);
            var partitions = new List<PartitionInformationEx>();
            for (var i = 0; i < layout->PartitionCount; i++)
            {
                partitions.Add(first[i]);
            }

            return new DiskPartitionInfo {Partitions = partitions};
        }
    }
}
