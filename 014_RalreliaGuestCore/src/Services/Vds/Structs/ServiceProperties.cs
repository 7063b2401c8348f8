using System;
using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Vds.Enums;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// Properties of the vds service.
    /// </summary>
    public struct ServiceProperties
    {
        /// <summary>
        /// The version of the service.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Version;

        /// <summary>
        /// Service related flags.
        /// </summary>
        public ServiceFlags Flags;
    }
}
