namespace Ralrelia.Guest.Core.Services.Nt
{
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// This class maps to the FILE_FS_FULL_SIZE_INFORMATION structure.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This struct is only used by native methods.")]
    public struct FsFullSizeInformation
    {
        /// <summary>
        /// The total allocation units.
        /// </summary>
        public long TotalAllocationUnits;

        /// <summary>
        /// The available allocation units the caller has quota for.
        /// </summary>
        public long CallerAvailableAllocationUnits;

        /// <summary>
        /// The actual available allocation units.
        /// </summary>
        public long ActualAvailableAllocationUnits;

        /// <summary>
        /// The sectors per allocation unit.
        /// </summary>
        public uint SectorsPerAllocationUnit;

        /// <summary>
        /// The bytes per sector.
        /// </summary>
        public uint BytesPerSector;
    }
}
