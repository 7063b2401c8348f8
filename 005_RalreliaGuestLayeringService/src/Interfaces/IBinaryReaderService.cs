namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Reads bytes from a file stream.
    /// </summary>
    public interface IBinaryReaderService
    {
        IFileStreamServiceLite BaseStream { get; }

        byte[] ReadBytes(int count);

        void Close();
    }
}
