namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// What kind of user logs on.
    /// </summary>
    public interface ILogonInfoService
    {
        bool IsElasticLayerUser(IWindowsId user);

        bool IsLocalUser(IWindowsId user);

        bool IsAdminUser(IWindowsId user);
    }
}
