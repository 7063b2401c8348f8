using Uni.Core.Lifecycle;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    public interface IMoveFilesDatabaseServiceFactory : IRelease
    {
    }
}
