namespace Ralrelia.Guest.Core.Services.Nt
{
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Interface to manage the NT object directory.
    /// </summary>
    public interface INtObjectManager
    {
        /// <summary>
        /// Enumerate an object directory in the NT object hierarchy, returning a list of objects.
        /// </summary>
        /// <param name="path">The path to the directory.</param>
        /// <returns>The list of objects.</returns>
        IEnumerable<NtObjectInfo> EnumerateDirectory(string path);

        /// <summary>
        /// Get the type of an object based on a file handle (using NtQueryObject).
        /// </summary>
        /// <param name="handle">The handle to the object.</param>
        /// <returns>The object type.</returns>
        string GetObjectType(SafeHandle handle);

        /// <summary>
        /// Get information about an object.
        /// </summary>
        /// <param name="path">The path to the object.</param>
        /// <returns>The object information.</returns>
        NtObjectInfo GetObjectInfo(string path);

        /// <summary>
        /// Try to get information about an object.
        /// </summary>
        /// <param name="path">The path to the object.</param>
        /// <returns>The object information, or null if the object does not exist.</returns>
        NtObjectInfo TryGetObjectInfo(string path);

        /// <summary>
        /// Get the target of a symbolic link.
        /// </summary>
        /// <param name="path">The path to the symbolic link.</param>
        /// <returns>The target of the symbolic link.</returns>
        string GetSymLinkTarget(string path);
    }
}
