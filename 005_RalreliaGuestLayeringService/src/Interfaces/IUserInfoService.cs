namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// What the service knows of each logged-on user, by SID.
    /// </summary>
    public interface IUserInfoService
    {
        /// <summary>
        /// Throws when the user is already there.
        /// </summary>
        void Add(IWindowsId winId, IUserData userData);

        /// <summary>
        /// Null when the user is unknown.
        /// </summary>
        IUserData Get(IWindowsId winId);

        IUserData Remove(IWindowsId winId);
    }
}
