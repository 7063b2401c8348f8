/*
 * Reports a drive event type together with the affected drive's GUID.
 */
namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    public struct DriveNotification
    {
        public Enums.EventType Event;
        public System.Guid DriveId;
    }
}
