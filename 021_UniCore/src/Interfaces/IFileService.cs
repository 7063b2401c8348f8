using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;

namespace Uni.Core.Interfaces
{
    /// <summary>
    /// The file system, behind an interface so that it can be replaced.
    /// </summary>
    public interface IFileService
    {
        /// <summary>
        /// PathService treats a final path name as present when it is a folder or when this returns
        /// true.
        /// </summary>
        bool FileExistsAndCanRead(string path);
        string ReadAllText(string path);
        string[] ReadAllLines(string path);
        /// <summary>
        /// Returns a sequence, unlike ReadAllLines, which returns the whole file as one array.
        /// </summary>
        IEnumerable<string> ReadLines(string path);
        void WriteAllLines(string path, IEnumerable<string> lines);
        /// <summary>
        /// The caller owns the returned writer and must dispose it.
        /// </summary>
        StreamWriter CreateText(string path);
        /// <summary>
        /// The caller owns the returned stream and must dispose it.
        /// </summary>
        FileStream OpenRead(string path);
        Stream GetFileStream(SafeHandle fileHandle, FileAccess access);
        DateTime GetLastWriteTimeUtc(string path);
        string GetFileVersionString(string path);
        string GetTempFilename(string fileName);
        void MoveFile(string source, string destination);
        void DeleteFile(string path);
        void FileCopy(string source, string destination);
        void FileCopy(string source, string destination, bool overwrite);

        bool DirectoryExists(string path);
        void CreateDirectory(string path);
        void DeleteDirectory(string path, bool recursive);
        void MoveDirectory(string source, string destination);
        /// <summary>
        /// The search pattern may hold * and ?; PathService passes path names containing them
        /// unchanged.
        /// </summary>
        string[] DirectoryGetFiles(string path, string searchPattern, SearchOption searchOption);
        IEnumerable<string> DirectoryEnumerateFiles(string path, string searchPattern, SearchOption searchOption);
        IEnumerable<string> DirectoryEnumerateFileSystemEntries(string path);
        /// <summary>
        /// PathService lists only the top level, to expand one wildcard name at a time.
        /// </summary>
        string[] GetDirectories(string path, string searchPattern, SearchOption searchOption);
        FileInfo[] DirectoryInfoGetFiles(string path, string searchPattern, SearchOption searchOption);
        FileSystemInfo[] DirectoryInfoGetFilesAndDirectories(string path, string searchPattern);
        DirectorySecurity DirectoryGetAccessControl(string path);
        void DirectorySetAccessControl(string path, DirectorySecurity security);

        /// <summary>
        /// Copies into the destination only the files and folders it lacks; returns how many.
        /// </summary>
        long BackfillDirectory(string source, string destination, bool recursive);
    }
}
