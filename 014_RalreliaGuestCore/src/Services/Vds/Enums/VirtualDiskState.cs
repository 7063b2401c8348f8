namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_VDISK_STATE.
    /// </summary>
    public enum VirtualDiskState
    {
        Unknown = 0,
        Added = 1,
        Open = 2,
        AttachPending = 3,
        AttachedNotOpen = 4,
        Attached = 5,
        DetachPending = 6,
        Compacting = 7,
        Merging = 8,
        Expanding = 9,
        Deleted = 10
    }
}
