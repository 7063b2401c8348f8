using System.Collections.Generic;

namespace Ralrelia.Guest.Core.Services.VirtualDisks
{
    /// <summary>
    /// Defines methods and operations on a virtual hard drive
    /// </summary>
    public interface IVirtualDisk
    {
        /// <summary>
        /// Attaches a specified virtual disk.
        /// </summary>
        /// <param name="options">Read-only when not given, as a disk opened with AttachReadOnly needs.</param>
        void Attach(VirtualDiskAttachOptions options = VirtualDiskAttachOptions.ReadOnly);

        /// <summary>
        /// Detaches the specified virtual disk.
        /// </summary>
        /// <param name="options"></param>
        void Detach(VirtualDiskDetachOptions options = VirtualDiskDetachOptions.None);

        /// <summary>
        /// Compacts the virtual disk.
        /// </summary>
        void Compact();

        /// <summary>
        /// Returns the file for virtual disk file
        /// </summary>
        string FilePath { get; }

        /// <summary>
        /// Returns the path to the physical disk for this virtual disk
        /// </summary>
        string PhysicalDevicePath { get; }

        /// <summary>
        /// Gets the current virtual size on disk.
        /// </summary>
        ulong VirtualSize { get; set; }

        /// <summary>
        /// Gets the maximum virtual size that has been configured for the virtual disk.
        /// </summary>
        ulong ConfiguredSize { get; set; }

        /// <summary>
        /// Volumes found on this virtual disk.
        /// </summary>
        IEnumerable<VolumeInfo> GetVolumes();

        /// <summary>
        /// Gets a value that determines if the underlying virtual disk is attached.
        /// </summary>
        bool IsAttached { get; }
    }
}
