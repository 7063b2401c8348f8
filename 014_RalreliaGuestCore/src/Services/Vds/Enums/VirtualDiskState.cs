namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_VDISK_STATE.
    /// </summary>
    public enum VirtualDiskState
    {
    }
}
