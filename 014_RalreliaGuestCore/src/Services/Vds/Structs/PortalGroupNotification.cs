/*
 * Reports a portal group event type together with the group's GUID.
 */
using System;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    public struct PortalGroupNotification
    {
        public Enums.EventType Event;
        public Guid PortalGroupId;
    }
}
