namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// The identity and machine name Windows reports for this process.
    /// </summary>
    public interface IWindowsPassthroughService
    {
        /// <summary>
        /// With ifImpersonating set, the identity of an impersonated thread.
        /// </summary>
        IWindowsIdentity GetCurrentId(bool ifImpersonating = false);

        string GetMachineName();
    }
}
