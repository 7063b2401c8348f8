/*
 * Reports a port event type together with the affected port's GUID.
 */
using System;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    public struct PortNotification
    {
        public Enums.EventType Event;
        public Guid PortId;
    }
}
