using System;
using Ralrelia.Guest.Core.Services.Vds.Structs;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// Partition event payload; the partition is identified by disk and byte offset.
    /// </summary>
    public struct PartitionNotification
    {
        /// <summary>
        /// The partition event type. 
        /// </summary>
        public Enums.EventType Event;

        /// <summary>
        /// The disk containing the partition.
        /// </summary>
        public Guid DiskId;

        /// <summary>
        /// The offset on the disk of the beginning of the partition.
        /// </summary>
        public ulong Offset;
    }
}
