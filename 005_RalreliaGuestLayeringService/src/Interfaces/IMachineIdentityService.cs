using System.Collections.Generic;
using Uni.Core.Contract;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// What this machine is: its layering mode, OS type and image, and the groups it belongs to.
    /// </summary>
    public interface IMachineIdentityService
    {
        ElasticLayerMode ElasticLayerMode { get; }

        OSType OsType { get; }

        ImageInfo ImageInfo { get; }

        string WindowsVersion { get; }

        bool UplInstalled { get; }

        IEnumerable<string> GetMachineGroupSids();
    }
}
