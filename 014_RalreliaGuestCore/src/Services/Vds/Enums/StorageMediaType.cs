namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// The MEDIA_TYPE of a disk.
    /// </summary>
    public enum StorageMediaType
    {
    }
}
