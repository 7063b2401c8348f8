/*
 * Lists a physical drive's volumes once as many of them have appeared as the partition table has
 * visible partitions. EnumerateVolumesOnDrive gets that count from the partition service. It then
 * retries GetVolumeList every VolumeRetryInterval until the count is reached or the wait time runs
 * out, which defaults to 5 seconds.
 */
using System;
using System.Collections.Generic;
using log4net;
using Uni.Core.Interfaces;
using Ralrelia.Guest.Core.Services.Interfaces;

namespace Ralrelia.Guest.Core.Services
{
    public class Win61VolumeService : VolumeService
    {
        public static readonly TimeSpan VolumeRetryInterval = TimeSpan.FromMilliseconds(250);

        private readonly TimeSpan _maxVolumeWaitTime;

        private readonly IPartitionService _partitionService;
        private readonly IExecutionService _executionService;

        public Win61VolumeService(INativeMethods nativeMethods, IPartitionService partitionService, IExecutionService executionService, IRegistryRoot registryRoot, double retryTimeSeconds = 5) : base(nativeMethods, registryRoot)
        {
            _maxVolumeWaitTime = TimeSpan.FromSeconds(retryTimeSeconds);
            _partitionService = partitionService;
            _executionService = executionService;
        }

        public override IEnumerable<string> EnumerateVolumesOnDrive(string physicalDrivePath)
        {
            var expectedVolCount = _partitionService.GetNumberOfVisiblePartitions(physicalDrivePath);
            try
            {
                return _executionService.Repeat(() => GetVolumeList(physicalDrivePath))
                        .Until(r => r.Count >= expectedVolCount)
                        .Every(VolumeRetryInterval)
                        .For(_maxVolumeWaitTime)
                        .Execute();
            }
            catch (TimeoutException)
            {
                // After a timeout the list is read once more and returned even if it is short. For
                // example, with 3 visible partitions and only 2 volumes online, it warns "Only 2
                // of 3" and returns those 2.
                var list = GetVolumeList(physicalDrivePath);
                Log.WarnFormat("Only {0} of {1} volumes came online for {2} after waiting {3} seconds", list.Count, expectedVolCount, physicalDrivePath, _maxVolumeWaitTime.TotalSeconds);

                return list;
            }
        }
    }
}
