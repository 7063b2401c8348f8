using Ralrelia.Guest.LayeringService.Interfaces;

namespace Ralrelia.Guest.LayeringService.Installers.MachineIdentity
{
    /// <summary>
    /// An attribute on an implementation that says on which machines it applies.
    /// </summary>
    public interface IMachineIdentityFilter
    {
        bool IsSupported(IMachineIdentityService identityService);
    }
}
