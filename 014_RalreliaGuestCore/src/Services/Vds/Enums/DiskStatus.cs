namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_DISK_STATUS of a disk.
    /// </summary>
    public enum DiskStatus
    {
        Unknown = 0,
        Online = 1,
        NotReady = 2,
        NoMedia = 3,
        Offline = 4,
        Failed = 5,
        Missing = 6
    }
}
