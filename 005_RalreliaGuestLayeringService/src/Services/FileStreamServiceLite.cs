/*
 * Wraps one FileStream opened in the constructor and exposes a subset of its members through
 * IFileStreamServiceLite. Every member forwards to that stream.
 */
using System.IO;
using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Services
{
    public class FileStreamServiceLite : IFileStreamServiceLite
    {
        /// <summary>
        /// Set only in the constructor; if opening the file throws, no instance is created.
        /// </summary>
        FileStream baseFileStream = null; 

        public FileStreamServiceLite(string path, FileMode mode, FileAccess access, FileShare share)
        {
            baseFileStream = new FileStream(path, mode, access, share); 
        }
        
        public bool CanSeek { get { return baseFileStream.CanSeek; } }

        public void Close()
        {
             baseFileStream.Close(); 
        }

        public long Position { get { return baseFileStream.Position; } set { baseFileStream.Position = value; } }
        
        public long Length
        {
            get {return baseFileStream.Length; }
        }

        public long Seek(long offset, SeekOrigin origin)
        {
            return baseFileStream.Seek(offset, origin); 
        }

        public void Dispose()
        {
            baseFileStream.Dispose();
        }

        /// <summary>
        /// Gives callers the underlying stream for operations the wrapper does not expose. Closing
        /// or disposing through either one affects both.
        /// </summary>
        public FileStream  BaseFileStream {
            get { return baseFileStream; }
        }
    }
}
