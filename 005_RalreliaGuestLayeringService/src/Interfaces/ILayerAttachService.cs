using Ralrelia.Guest.Core.Services.VirtualDisks;

namespace Ralrelia.Guest.LayeringService.Interfaces
{
    /// <summary>
    /// Attaches and detaches the disk file of a layer.
    /// </summary>
    public interface ILayerAttachService
    {
        VolumeInfo AttachDisk(IRequestContext context, string file, bool isUserDisk);

        void DetachDisk(IRequestContext context, string file, bool isUserDisk);
    }
}
