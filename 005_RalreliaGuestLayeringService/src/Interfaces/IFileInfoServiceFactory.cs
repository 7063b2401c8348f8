using Uni.Core.Lifecycle;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    public interface IFileInfoServiceFactory : IRelease
    {
        IFileInfoService CreateFileInfoService();
    }
}
