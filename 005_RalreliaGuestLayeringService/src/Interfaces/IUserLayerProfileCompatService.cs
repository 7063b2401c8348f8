namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Protects a user profile that exists before the user layer.
    /// </summary>
    public interface IUserLayerProfileCompatService
    {
        void SetUserProfileDisposition(bool profileCreated);

        bool AddUserProfileProtectionIfExisting(IWindowsId windowsId);

        bool AddUserProfileProtectionIfNew(IWindowsId windowsId);
    }
}
