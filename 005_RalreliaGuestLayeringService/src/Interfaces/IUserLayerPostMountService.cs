namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Work done on a user layer once it is mounted.
    /// </summary>
    public interface IUserLayerPostMountService
    {
        void ProcessUserLayer(string volumePath, IRequestContext context, bool newUserLayerCreated = false, bool repairRequested = false);
    }
}
