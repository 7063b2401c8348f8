namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Runs the logon script a user layer holds.
    /// </summary>
    public interface IUserLogonScriptService
    {
        void RunLogonScriptFromUserLayer(IWindowsId windowsId);
    }
}
