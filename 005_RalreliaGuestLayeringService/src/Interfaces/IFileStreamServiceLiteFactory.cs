using System.IO;
using Uni.Core.Lifecycle;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    public interface IFileStreamServiceLiteFactory : IRelease
    {
        IFileStreamServiceLite CreateFileStreamServiceLite(string path, FileMode mode, FileAccess access, FileShare share);
    }
}
