using System.Threading.Tasks;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Delivers the layers at logon and takes them away at logoff, for one layering mode.
    /// </summary>
    public interface IDynamicLayeringService
    {
        void ClearVolumesIfNeeded();

        void PerformDynamicLayering(IRequestContext context);

        void StartCommonServices(IWindowsId windowsId);

        void StopDynamicLayering(IRequestContext context);

        Task StartSCCMService();
    }
}
