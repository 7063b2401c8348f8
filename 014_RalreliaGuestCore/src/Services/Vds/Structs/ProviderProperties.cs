using System;
using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Vds.Enums;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// Sequential layout; field order and types must match the native provider properties,
    /// including the 16-bit RebuildPriority at the end.
    /// </summary>
    public struct ProviderProperties
    {
        /// <summary>
        /// Id associated with the provider.
        /// </summary>
        public Guid Id;

        /// <summary>
        /// Provider name. 
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Name;

        /// <summary>
        /// Provider version id.
        /// </summary>
        public Guid GuidVersionId;

        /// <summary>
        ///  Provider version.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Version;

        /// <summary>
        /// Provider type.
        /// </summary>
        public ProviderType Type;

        /// <summary>
        /// Provider flags
        /// </summary>
        public ProviderFlags Flags;
         
        /// <summary>
        /// Stripe size flags.
        /// </summary>
        public uint StripeSizeFlags;

        /// <summary>
        /// Rebuild priority.
        /// </summary>
        public short RebuildPriority;
    }
}
