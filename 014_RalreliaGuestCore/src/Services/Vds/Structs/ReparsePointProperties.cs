/*
 * Holds a reparse point: the GUID of its source volume and its path as a wide-string pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// Reparse point object.
    /// </summary>
    public struct ReparsePointProperties
    {
        public Guid SourceVolumeId;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string Path;
    }
}
