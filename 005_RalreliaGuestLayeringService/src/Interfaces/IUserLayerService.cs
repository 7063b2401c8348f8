using Ralrelia.Guest.LayeringService.Services.Assignments.Layers;
using Uni.Core.Contract.GuestServices;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Finds, creates and names the user layer of a user.
    /// </summary>
    public interface IUserLayerService
    {
        UserLayerMountedResult EnsureUserLayerDiskExists(IRequestContext context);

        ShareInfo FindShareInfo(IRequestContext context);

        string GetUepPath(IWindowsId windowsId);

        ElasticLayer InstantiateUserElasticLayer(IWindowsId windowsId, string uepPath);

        long GetLayerId(IWindowsId windowsId);
    }
}
