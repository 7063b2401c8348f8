namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Creates a user layer disk, partitioned and formatted.
    /// </summary>
    public interface IUserLayerCreationService
    {
        void CreateUserLayerAt(IRequestContext context, string filename, ulong sizeInBytes);
    }
}
