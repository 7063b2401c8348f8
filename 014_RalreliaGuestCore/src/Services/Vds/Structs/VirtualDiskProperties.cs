/*
 * Reports a virtual disk's ID, state, storage type, virtual and physical sizes, file and device
 * paths, dependency flags, and whether it is a child together with its parent's path.
 */
using System;
using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Vds.Enums;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// Properties of a virtual disk.
    /// </summary>
    public struct VirtualDiskProperties
    {
        public Guid Id;
        public VirtualDiskState State;
        public VirtualStorageType VirtualDeviceType;
        public ulong VirtualSize;
        public ulong PhysicalSize;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string Path;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string DeviceName;

        public DependentDiskFlag DependencyFlags;

        /// <summary>
        /// Marshalled as a four-byte Win32 BOOL rather than a one-byte bool.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool IsChild;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string ParentPath;
    }
}
