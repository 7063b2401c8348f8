namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Limits which layers a user sees.
    /// </summary>
    public interface IUserRestrictionService
    {
        void Restrict(IWindowsId user);

        void GrantAccess(IWindowsId user, ILayerConfig layerConfig);

        /// <summary>
        /// Null when the user is not restricted.
        /// </summary>
        string GetRestrictedSid(IWindowsId user);
    }
}
