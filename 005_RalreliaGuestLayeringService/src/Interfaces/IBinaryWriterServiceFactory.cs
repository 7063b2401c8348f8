using Uni.Core.Lifecycle;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    public interface IBinaryWriterServiceFactory : IRelease
    {
        IBinaryWriterService CreateBinaryWriterService(IFileStreamServiceLite _baseFileStreamService);
    }
}
