namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_DISK_EXTENT_TYPE: what occupies a disk extent.
    /// </summary>
    public enum DiskExtentType
    {
        Free = 1,
        Data = 2,
        Oem = 3,
        Esp = 4,
        Msr = 5,
    }
}
