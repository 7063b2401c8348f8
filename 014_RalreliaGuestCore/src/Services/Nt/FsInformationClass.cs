namespace Ralrelia.Guest.Core.Services.Nt
{
    /// <summary>
    /// Native method enumeration.
    /// </summary>
    public enum FsInformationClass
    {
        /// <summary>
        /// Volume info.
        /// </summary>
        Volume = 1,

        /// <summary>
        /// Label info.
        /// </summary>
        Label = 2,

        /// <summary>
        /// Size info.
        /// </summary>
        Size = 3,

        /// <summary>
        /// Device info.
        /// </summary>
        Device = 4,

        /// <summary>
        /// Attribute info.
        /// </summary>
        Attribute = 5,

        /// <summary>
        /// Control info.
        /// </summary>
        Control = 6,

        /// <summary>
        /// Full size info.
        /// </summary>
        FullSize = 7,

        /// <summary>
        /// Object ID info.
        /// </summary>
        ObjectId = 8,

        /// <summary>
        /// Driver path info.
        /// </summary>
        DriverPath = 9,

        /// <summary>
        /// Volume flags.
        /// </summary>
        VolumeFlags = 10,

        /// <summary>
        /// Sector size.
        /// </summary>
        SectorSize = 11,

        /// <summary>
        /// Data copy.
        /// </summary>
        DataCopy = 12,

        /// <summary>
        /// Metadata size.
        /// </summary>
        MetadataSize = 13,

        /// <summary>
        /// Full size ex.
        /// </summary>
        FullSizeEx = 14
    }
}
