namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_FILE_SYSTEM_TYPE.
    /// </summary>
    public enum FileSystemType
    {
        Unknown = 0,
        Raw = 1,
        FAT = 2,
        FAT32 = 3,
        NTFS = 4,
        CDFS = 5,
        UDF = 6,
        ExFAT = 7,
        CSVFS = 8,
        ReFS = 9
    }
}
