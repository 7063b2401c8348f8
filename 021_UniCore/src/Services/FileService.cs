using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Microsoft.Win32.SafeHandles;
using Uni.Core.Interfaces;

namespace Uni.Core.Services
{
    public class FileService : IFileService
    {
        /// <summary>
        /// Opening for read tests existence and access together. Bad paths and denied access give
        /// false; any other exception propagates.
        /// </summary>
        public bool FileExistsAndCanRead(string path)
        {
            try
            {
                using (File.OpenRead(path))
                {
                    return true;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                return false;
            }
        }

        public string ReadAllText(string path) => File.ReadAllText(path);

        public string[] ReadAllLines(string path) => File.ReadAllLines(path);

        /// <summary>
        /// Lazy: the file is opened when enumeration starts, and errors surface there.
        /// </summary>
        public IEnumerable<string> ReadLines(string path) => File.ReadLines(path);

        public void WriteAllLines(string path, IEnumerable<string> lines) => File.WriteAllLines(path, lines);

        public StreamWriter CreateText(string path) => File.CreateText(path);

        public FileStream OpenRead(string path) => File.OpenRead(path);

        /// <summary>
        /// A stream over a handle the caller opened and still owns.
        /// </summary>
        public Stream GetFileStream(SafeHandle fileHandle, FileAccess access)
        {
            // ownsHandle false: disposing the stream leaves the caller's handle open.
            // DangerousGetHandle adds no reference, so the caller must keep the SafeHandle open
            // while the stream is in use.
            return new FileStream(new SafeFileHandle(fileHandle.DangerousGetHandle(), false), access);
        }

        public DateTime GetLastWriteTimeUtc(string path) => File.GetLastWriteTimeUtc(path);

        public string GetFileVersionString(string path) => FileVersionInfo.GetVersionInfo(path).FileVersion;

        /// <summary>
        /// The name a file has while it is being copied in.
        /// </summary>
        public string GetTempFilename(string fileName) => fileName + ".tmp";

        public void MoveFile(string source, string destination) => File.Move(source, destination);

        public void DeleteFile(string path) => File.Delete(path);

        /// <summary>
        /// Throws when the destination already exists.
        /// </summary>
        public void FileCopy(string source, string destination) => File.Copy(source, destination);

        public void FileCopy(string source, string destination, bool overwrite) => File.Copy(source, destination, overwrite);

        public bool DirectoryExists(string path) => Directory.Exists(path);

        public void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public void DeleteDirectory(string path, bool recursive) => Directory.Delete(path, recursive);

        public void MoveDirectory(string source, string destination) => Directory.Move(source, destination);

        public string[] DirectoryGetFiles(string path, string searchPattern, SearchOption searchOption) =>
            Directory.GetFiles(path, searchPattern, searchOption);

        public IEnumerable<string> DirectoryEnumerateFiles(string path, string searchPattern, SearchOption searchOption) =>
            Directory.EnumerateFiles(path, searchPattern, searchOption);

        public IEnumerable<string> DirectoryEnumerateFileSystemEntries(string path) => Directory.EnumerateFileSystemEntries(path);

        public string[] GetDirectories(string path, string searchPattern, SearchOption searchOption) =>
            Directory.GetDirectories(path, searchPattern, searchOption);

        public FileInfo[] DirectoryInfoGetFiles(string path, string searchPattern, SearchOption searchOption) =>
            new DirectoryInfo(path).GetFiles(searchPattern, searchOption);

        public FileSystemInfo[] DirectoryInfoGetFilesAndDirectories(string path, string searchPattern) =>
            new DirectoryInfo(path).GetFileSystemInfos(searchPattern);

        public DirectorySecurity DirectoryGetAccessControl(string path) => Directory.GetAccessControl(path);

        public void DirectorySetAccessControl(string path, DirectorySecurity security) => Directory.SetAccessControl(path, security);

        /// <summary>
        /// Copies only what the destination lacks and never overwrites. Returns directories created
        /// plus files copied: a missing destination, two files and a sub-directory with one file
        /// give 1 + 2 + 1 + 1 = 5.
        /// </summary>
        public long BackfillDirectory(string source, string destination, bool recursive)
        {
            long count = 0;
            if (!Directory.Exists(destination))
            {
                Directory.CreateDirectory(destination);
                count++;
            }
            foreach (var file in Directory.GetFiles(source))
            {
                var target = Path.Combine(destination, Path.GetFileName(file));
                // A directory with the file's name blocks the copy as well.
                if (!File.Exists(target) && !Directory.Exists(target))
                {
                    File.Copy(file, target);
                    count++;
                }
            }
            if (recursive)
            {
                // A sub-directory whose name a file already takes at the destination is skipped
                // with all its contents.
                count += Directory.GetDirectories(source)
                    .Where(d => !File.Exists(Path.Combine(destination, Path.GetFileName(d))))
                    .Sum(d => BackfillDirectory(d, Path.Combine(destination, Path.GetFileName(d)), true));
            }
            return count;
        }
    }
}
