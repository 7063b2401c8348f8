using Uni.Core.Lifecycle;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    public interface IBinaryReaderServiceFactory : IRelease
    {
        IBinaryReaderService CreateBinaryReaderService(IFileStreamServiceLite baseFileStreamService);
    }
}
