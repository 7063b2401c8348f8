using Uni.Core.Base.Interfaces;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// A Windows user that code can be run as.
    /// </summary>
    public interface IWindowsIdentity : IWindowsId, IIdentity
    {
    }
}
