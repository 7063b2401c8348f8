using System;
using Ralrelia.Guest.Core.Services.Vds.Enums;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// Sequential layout matching the native plex properties; StripeSize and NumberOfMembers
    /// describe how the plex is spread across disks.
    /// </summary>
    public struct VolumePlexProperties
    {

        /// <summary>
        /// ID of the volume plex.
        /// </summary>
        public Guid Id;

        /// <summary>
        /// Type of the volume plex.
        /// </summary>
        public VolumePlexType Type;

        /// <summary>
        /// Status of the volume plex.
        /// </summary>
        public VolumePlexStatus Status;

        /// <summary>
        /// Health of the volume plex.
        /// </summary>
        public HealthStatus Health;

        /// <summary>
        /// Transition state of a volume plex.
        /// </summary>
        public TransitionState TransitionState;

        /// <summary>
        /// Size of the volume.
        /// </summary>
        public ulong Size;

        /// <summary>
        /// Stripe size of the volume.
        /// </summary>
        public uint StripeSize;

        /// <summary>
        /// Number of members in the volume.
        /// </summary>
        public uint NumberOfMembers;
    }
}
