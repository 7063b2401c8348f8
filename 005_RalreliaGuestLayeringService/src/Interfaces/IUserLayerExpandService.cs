using Ralrelia.Guest.Core.Services.VirtualDisks;
using Ralrelia.Guest.LayeringService.Services;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Grows a user layer disk, then its partition and volume, to the configured size.
    /// </summary>
    public interface IUserLayerExpandService
    {
        UserLayerExpandDiskResult ExpandDisk(IVirtualDiskHolder diskHolder);

        void ExpandPartitionAndVolume(IVirtualDiskHolder diskHolder, UserLayerExpandDiskResult expandDiskResult);
    }
}
