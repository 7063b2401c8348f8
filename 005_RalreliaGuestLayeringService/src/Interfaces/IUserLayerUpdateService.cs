namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Brings the drivers in a user layer up to date with the image.
    /// </summary>
    public interface IUserLayerUpdateService
    {
        void UpdateDrivers(string volumePath, IWindowsId windowsId, bool newUserLayerCreated);
    }
}
