namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_FILE_SYSTEM_TYPE.
    /// </summary>
    public enum FileSystemType
    {
        /// <summary>
        /// The value must match the native VDS_FILE_SYSTEM_TYPE numbering, since it is passed to
        /// VDS as is.
        /// </summary>
        NTFS = 4,
    }
}
