using System;
using System.IO;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// File and directory facts and changes.
    /// </summary>
    public interface IFileInfoService
    {
        bool FileExists(string path);

        bool DirectoryExists(string path);

        void FileSetAttributes(string path, FileAttributes attributes);

        void FileMove(string src, string dest);

        void FileDelete(string path);

        void DirectoryDelete(string path);

        DateTime LastAccessTime(string path);

        DateTime LastWriteTimeUtc(string path);
    }
}
