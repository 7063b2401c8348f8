/*
 * Contract for listing the cluster numbers that a volume marks as in use.
 */
using System.Collections.Generic;
using Ralrelia.Guest.Core.Components.Interfaces;

namespace Ralrelia.Guest.Core.BlockDevices.Volumes
{
    internal interface IFileSystemClusterService
    {
        IEnumerable<long> EnumerateUsedClusters(IOverlappedFile volume);
    }
}
