using System;
using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Vds.Enums;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// Sequential layout; the Used flag is marshalled as a four-byte Win32 BOOL.
    /// </summary>
    public struct DriveLetterProperties
    {
        /// <summary>
        /// Drive Letter 
        /// </summary>
        public char Letter;

        /// <summary>
        /// Volume Id
        /// </summary>
        public Guid VolumeId;

        /// <summary>
        /// Flags
        /// </summary>
        public DriveLetterFlags Flags;

        /// <summary>
        /// Information about the usage.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool Used;
    }
}
