/*
 * Reports on a physical drive path: how many partitions are visible, and the full partition
 * information.
 */
namespace Ralrelia.Guest.Core.Services.Interfaces
{
    public interface IPartitionService
    {
        int GetNumberOfVisiblePartitions(string physicalDrivePath);

        DiskPartitionInfo GetDiskPartitionInfo(string physicalDrivePath);
    }
}
