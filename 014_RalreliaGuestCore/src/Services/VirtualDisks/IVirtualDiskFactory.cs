/*
 * Opens virtual disks and creates new ones, either with a given size or from a parent disk path,
 * and the factory itself is released through IRelease. All three methods are marked obsolete as
 * warnings, not errors, so callers get the holder type instead.
 */
using Uni.Core.Lifecycle;
using System;
namespace Ralrelia.Guest.Core.Services.VirtualDisks
{
    public interface IVirtualDiskFactory : IRelease
    {
        /// <summary>
        /// Opens a virtual disk
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="access"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        [Obsolete("DO NOT USE THIS DIRECTLY. Use the VirtualDiskHolder instead or risk leaking memory.", false)]
        IVirtualDisk Open(string filePath, VirtualDiskAccess access, DeviceType type = DeviceType.Unknown);

        /// <summary>
        /// Creates a disk based on the disk at parentDiskPath, with the type defaulting to VHD.
        /// </summary>
        [Obsolete("DO NOT USE THIS DIRECTLY. Use the VirtualDiskHolder instead or risk leaking memory.", false)]
        IVirtualDisk Create(string filePath, string parentDiskPath, VirtualDiskAccess access, CreateVirtualDiskFlag flags = CreateVirtualDiskFlag.None, DeviceType type = DeviceType.VHD);

        /// <summary>
        /// Creates a disk of the given size, with the type defaulting to VHD.
        /// </summary>
        [Obsolete("DO NOT USE THIS DIRECTLY. Use the VirtualDiskHolder instead or risk leaking memory.", false)]
        IVirtualDisk Create(string filePath, ulong size, VirtualDiskAccess access, CreateVirtualDiskFlag flags = CreateVirtualDiskFlag.None, DeviceType type = DeviceType.VHD);
    }
}
