/*
 * Reports a disk event type together with the affected disk's GUID.
 */
namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    public struct DiskNotification
    {
        public Enums.EventType Event;
        public System.Guid DiskId;
    }
}
