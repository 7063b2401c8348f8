using System.IO;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Opens files through the native file API.
    /// </summary>
    public interface INativeFileStreamFactory
    {
        FileStream Create(string path, FileMode mode, FileAccess access, FileShare share);
    }
}
