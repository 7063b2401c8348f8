namespace Ralrelia.Guest.Core.Services.Nt
{
    /// <summary>
    /// A list of NT status codes.
    /// </summary>
    public static class NtStatus
    {
        /// <summary>
        /// More entries status code.
        /// </summary>
        public const int MoreEntries = 0x105;

        /// <summary>
        /// Buffer overflow status.
        /// </summary>
        public const int BufferOverflow = unchecked((int)0x80000005);

        /// <summary>
        /// No more entries status, at the end of a directory.
        /// </summary>
        public const int NoMoreEntries = unchecked((int)0x8000001A);

        /// <summary>
        /// Buffer too small status.
        /// </summary>
        public const int BufferTooSmall = unchecked((int)0xC0000023);

        /// <summary>
        /// Object not found status.
        /// </summary>
        public const int ObjectNameNotFound = unchecked((int)0xC0000034);

        /// <summary>
        /// Object path not found status ID name not found in the object hierarchy.
        /// </summary>
        public const int ObjectPathNotFound = unchecked((int)0xC000003A);
    }
}
