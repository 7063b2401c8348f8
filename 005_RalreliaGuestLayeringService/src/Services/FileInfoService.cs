/*
 * Passes each call straight to the System.IO File, Directory and FileInfo members, so
 * IFileInfoService callers reach the file system through an interface. Exceptions from those calls
 * reach the caller unchanged, for example a missing file, or a non-empty directory given to
 * DirectoryDelete.
 */
using System;
using System.IO;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    public class FileInfoService : IFileInfoService
    {
        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public void FileSetAttributes(string path, FileAttributes attributes)
        {
            File.SetAttributes(path, attributes);
        }

        public void FileMove(string src, string dest)
        {
            File.Move(src, dest);
        }

        public void FileDelete(string path)
        {
            File.Delete(path);
        }

        public void DirectoryDelete(string path)
        {
            Directory.Delete(path);
        }

        /// <summary>
        /// The one-argument overload reads the last access time in local time; the two-argument
        /// overload below sets it.
        /// </summary>
        public DateTime LastAccessTime(string path)
        {
            FileInfo fileInfo = new FileInfo(path);
            return fileInfo.LastAccessTime;
        }

        public void LastAccessTime(string path, DateTime dateTime)
        {
            FileInfo fileInfo = new FileInfo(path);
            fileInfo.LastAccessTime = dateTime;
        }

        public DateTime LastWriteTime(string path)
        {
            FileInfo fileInfo = new FileInfo(path);
            return fileInfo.LastWriteTime;
        }

        /// <summary>
        /// The UTC getter and setter work without local time-zone conversion.
        /// </summary>
        public DateTime LastWriteTimeUtc(string path)
        {
            FileInfo fileInfo = new FileInfo(path);
            return fileInfo.LastWriteTimeUtc;
        }

        public void LastWriteTimeUtc(string path, DateTime dateTime)
        {
            FileInfo fileInfo = new FileInfo(path);
            fileInfo.LastWriteTimeUtc = dateTime;
        }

    }
}
