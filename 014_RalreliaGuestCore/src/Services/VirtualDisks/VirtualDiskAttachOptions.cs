using System;

namespace Ralrelia.Guest.Core.Services.VirtualDisks
{
    /// <summary>
    /// Definies options for attaching a virtual disk.
    /// </summary>
    [Flags]
    public enum VirtualDiskAttachOptions
    {
        /// <summary>
        /// Zero value; no options set.
        /// </summary>
        None,

        /// <summary>
        /// Indicates that the virtual disk is to be opened in read-only mode.
        /// </summary>
        ReadOnly = 1,

        /// <summary>
        /// Indicates that a drive letter is not to be assigned to the disk's volumes when it is attached.
        /// </summary>
        NoDriveLetter = 2,

        /// <summary>
        /// Indicates that the virtual disk is to be permanently attached.
        /// </summary>
        Permanent = 4,

        /// <summary>
        /// Separate bit so it can be combined with the other options.
        /// </summary>
        NoLocalHost = 8,

        /// <summary>
        /// Attaches the disk without a Plug and Play device, so it is neither mounted nor registered
        /// with disk management.
        /// </summary>
        SkipMountingAndDiskManagmentRegistration = 0x40,

        /// <summary>
        /// Registers the disk's volume with the volume manager, so it is mounted.
        /// </summary>
        MountVolume = 0x200,

        PersistWithoutDriveLetter = Permanent | NoDriveLetter,
    }
}
