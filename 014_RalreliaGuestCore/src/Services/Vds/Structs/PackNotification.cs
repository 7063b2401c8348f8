using System;
using Ralrelia.Guest.Core.Services.Vds.Structs;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// Pack notification struct.
    /// </summary>
    public struct PackNotification
    {
        /// <summary>
        /// Pack notification event.
        /// </summary>
        public Enums.EventType Event;

        /// <summary>
        /// The pack id.
        /// </summary>
        public Guid PackId;
    }
}
