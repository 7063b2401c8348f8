namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Writes bytes to a file stream.
    /// </summary>
    public interface IBinaryWriterService
    {
        void Write(byte b);

        void Close();
    }
}
