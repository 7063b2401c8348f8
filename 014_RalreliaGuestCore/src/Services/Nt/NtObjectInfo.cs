namespace Ralrelia.Guest.Core.Services.Nt
{
    /// <summary>
    /// An object of the NT object namespace.
    /// </summary>
    public class NtObjectInfo
    {
        /// <summary>
        /// Gets or sets the name within its directory.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the object type, such as Directory, SymbolicLink or Device.
        /// </summary>
        public string TypeName { get; set; }

        /// <summary>
        /// Gets or sets the full NT path.
        /// </summary>
        public string FullPath { get; set; }

        /// <summary>
        /// Gets or sets the target of a symbolic link; null for other objects.
        /// </summary>
        public string LinkTarget { get; set; }
    }
}
