/*
 * Returns the one volume of a virtual disk as its layer volume, and raises localized errors that
 * carry the disk's file path when that is not possible.
 */
using Uni.Core.Contract.GuestServices;
using Uni.Core.Contract.Results;
using Uni.Core.Handlers.Exceptions;
using Ralrelia.Guest.Core.Services.VirtualDisks;

namespace Ralrelia.Guest.Core.Utilities
{
    public static class VirtualDiskExtensions
    {
        public static VolumeInfo GetLayerVolume(this IVirtualDisk disk)
        {
            // Reads at most two volumes. No volume gives NoLayerVolume and a second volume gives
            // MultipleLayerVolumes. A single invalid volume gives InvalidLayerVolume with the
            // volume's own exception attached.
            using (var volumes = disk.GetVolumes().GetEnumerator())
            {
                if (!volumes.MoveNext())
                    throw GlobalizedErrorException
                        .Create(GuestServiceErrorMessageId.NoLayerVolume, new DiskErrorCategory {DiskPath = disk.FilePath});

                var volume = volumes.Current;

                if (volumes.MoveNext())
                    throw GlobalizedErrorException
                        .Create(GuestServiceErrorMessageId.MultipleLayerVolumes, new DiskErrorCategory {DiskPath = disk.FilePath});

                return volume.IsValid
                    ? volume
                    : throw GlobalizedErrorException.Create(GuestServiceErrorMessageId.InvalidLayerVolume,
                        new DiskErrorCategory {DiskPath = disk.FilePath}, volume.Exception);
            }
        }
    }
}
