namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// The disk quota of a directory.
    /// </summary>
    public interface IQuotaService
    {
        /// <summary>
        /// Null when no quota applies.
        /// </summary>
        ulong? GetQuotaInBytesFor(string directory);
    }
}
