using Ralrelia.Guest.Core.Services.VirtualDisks;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Optimizes the volumes of a virtual disk.
    /// </summary>
    public interface IVirtualDiskOptimizationService
    {
        bool CheckPrerequisites();

        bool OptimizeVolumes(IVirtualDisk disk);
    }
}
