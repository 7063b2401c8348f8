namespace Ralrelia.Guest.Core.Services
{
    /// <summary>
    /// Where a volume starts on its disk: the disk's device path, and the offset and length in
    /// bytes of the volume's first extent.
    /// </summary>
    public class PhysicalDriveInfo
    {
        public string Path { get; set; }

        public long Length { get; set; }

        public long Offset { get; set; }
    }
}
