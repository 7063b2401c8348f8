namespace Ralrelia.Guest.Core.Services.VirtualDisks
{
    /// <summary>
    /// Not a flags enum; exactly one mode applies.
    /// </summary>
    public enum VirtualDiskOpenMode
    {
        ReadWrite,
        ReadOnly,

        /// <summary>
        /// Virtual disk allows write, deleting and alter the virtual disk, but it cannot persist them onto the physical disk.
        /// </summary>
        NonPersistent,
        /// <summary>
        /// Opens the disk for compaction.
        /// </summary>
        Compact,

        Modify = ReadWrite,
        ModifyNoSharing = Compact
    };
}
