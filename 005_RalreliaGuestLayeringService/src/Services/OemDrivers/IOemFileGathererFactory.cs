using Uni.Core.Lifecycle;

namespace Ralrelia.Guest.LayeringService.Services.OemDrivers
{
    public interface IOemFileGathererFactory : IRelease
    {
        IOemFileGatherer Create();
    }
}
