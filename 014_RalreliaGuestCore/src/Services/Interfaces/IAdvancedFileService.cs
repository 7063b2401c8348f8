using System.IO;

namespace Ralrelia.Guest.Core.Services.Interfaces
{
    /// <summary>
    /// File operations beyond IFileService: directories that copy a template's ACLs, and files
    /// opened through CreateFile.
    /// </summary>
    public interface IAdvancedFileService
    {
        /// <summary>
        /// Creates each missing directory of relativePath under destRoot, giving it the ACL of the
        /// same directory under templateRoot where that exists. Returns the full path created.
        /// </summary>
        string CreateDirectory(string templateRoot, string destRoot, string relativePath);

        /// <summary>
        /// True when a handle with no read or write access can be opened, so locked files count.
        /// </summary>
        bool FileExists(string path);

        FileStream Open(string path, FileMode mode, FileAccess access, FileShare share);
    }
}
