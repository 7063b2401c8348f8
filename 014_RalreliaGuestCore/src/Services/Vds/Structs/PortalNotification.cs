/*
 * Reports a portal event type together with the affected portal's GUID.
 */
using System;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    public struct PortalNotification
    {
        public Enums.EventType Event;
        public Guid PortalId;
    }
}
