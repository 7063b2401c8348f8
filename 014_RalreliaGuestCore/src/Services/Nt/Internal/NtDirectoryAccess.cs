namespace Ralrelia.Guest.Core.Services.Nt.Internal
{
    using System;

    /// <summary>
    /// Access rights for NT directory objects.
    /// </summary>
    [Flags]
    internal enum NtDirectoryAccess
    {
        /// <summary>
        /// Query the directory.
        /// </summary>
        Query = 1,

        /// <summary>
        /// Traverse the directory.
        /// </summary>
        Traverse = 2,

        /// <summary>
        /// Create objects in the directory.
        /// </summary>
        CreateObject = 4,

        /// <summary>
        /// Create subdirectories in the directory.
        /// </summary>
        CreateSubDirectory = 8
    }
}
