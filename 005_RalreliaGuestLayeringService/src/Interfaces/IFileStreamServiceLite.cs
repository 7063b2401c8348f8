using System.IO;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// An open file stream.
    /// </summary>
    public interface IFileStreamServiceLite
    {
        FileStream BaseFileStream { get; }

        bool CanSeek { get; }

        long Position { get; set; }

        long Length { get; }

        long Seek(long offset, SeekOrigin origin);

        void Close();
    }
}
