using System;

namespace Ralrelia.Guest.Core.Services.VirtualDisks
{
    /// <summary>
    /// Bit flags that may be combined, for example FullPhysicalAllocation with
    /// DoNotCopyMetadataFromParent gives 5.
    /// </summary>
    [Flags]
    public enum CreateVirtualDiskFlag
    {
        /// <summary>
        /// CREATE_VIRTUAL_DISK_FLAG_NONE. There is no explicit configuration specified.
        /// </summary>
        None = 0,

        /// <summary>
        /// CREATE_VIRTUAL_DISK_FLAG_PREALLOCATE Virtual disk contents are filled with zeros
        /// beyond the actual size of the disk. This makes the virtual disk less dynamic.
        /// The primary use case for this flag is for cluster scenarios. 
        /// </summary>
        FullPhysicalAllocation = 1,

        /// <summary>
        /// CREATE_VIRTUAL_DISK_FLAG_PREVENT_WRITES_TO_SOURCE_DISK Creates a read-only VHD.
        /// </summary>
        PreventWritesToSourceDisk = 2,

        /// <summary>
        /// CREATE_VIRTUAL_DISK_FLAG_DO_NOT_COPY_METADATA_FROM_PARENT Disable configurations
        /// such as pass-through in a RAW VHD.
        /// </summary>
        DoNotCopyMetadataFromParent = 4,
    }
}
