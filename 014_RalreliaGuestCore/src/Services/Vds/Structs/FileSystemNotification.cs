/*
 * Reports a file system event for a volume together with a percentage completed.
 */
using System;
using Ralrelia.Guest.Core.Services.Vds.Structs;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    public struct FileSystemNotification
    {
        public Enums.EventType Event;
        public Guid VolumeId;
        public uint PercentCompleted;
    }
}
