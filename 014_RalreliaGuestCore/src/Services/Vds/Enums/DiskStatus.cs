namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_DISK_STATUS of a disk.
    /// </summary>
    public enum DiskStatus
    {
        Offline = 4,
    }
}
