namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Starts the capture scripts at logon and logoff where they are set up.
    /// </summary>
    public interface ILogonLogoffCaptureService
    {
        void CheckAndStartLogonCapture(IWindowsId windowsId);

        void CheckAndStartLogoffCapture(IWindowsId windowsId);
    }
}
