namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Moves aside a user profile left from before the user layer.
    /// </summary>
    public interface IStaleUserProfileDisableService
    {
        void ProcessUserProfile(IWindowsId windowsId);
    }
}
