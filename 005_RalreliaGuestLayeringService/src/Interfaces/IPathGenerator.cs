using Uni.Core.Contract.GuestServices;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Builds the paths of user layer disks.
    /// </summary>
    public interface IPathGenerator
    {
        string BuildUserLayerPath(IWindowsId windowsId, ShareInfo shareInfo, bool vhdx);

        /// <summary>
        /// A path with wildcards that matches the disk of the user under any OS layer.
        /// </summary>
        string BuildUserLayerPathPattern(IWindowsId windowsId, ShareInfo shareInfo, bool vhdx);
    }
}
