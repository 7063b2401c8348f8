/*
 * Holds the result of creating a partition: the partition's byte offset and the GUID of its
 * volume.
 */
using System;
using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Vds.Marshallers;

namespace Ralrelia.Guest.Core.Services.Vds.Marshallers
{
    /// <summary>
    /// Create Partition Result.
    /// </summary>
    public struct CreatePartitionResult
    {
        public ulong Offset;
        public Guid VolumeId;
    }
}
