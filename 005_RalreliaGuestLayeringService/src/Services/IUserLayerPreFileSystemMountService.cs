using System;

namespace Ralrelia.Guest.LayeringService.Services
{
    /// <summary>
    /// Mounts a user layer volume and loads its hive before the file system filter sees it.
    /// </summary>
    public interface IUserLayerPreFileSystemMountService
    {
        /// <summary>
        /// Disposing unmounts it.
        /// </summary>
        IDisposable MountUepVolume(string volumePath);

        /// <summary>
        /// Disposing unloads it.
        /// </summary>
        IDisposable LoadUepHive();
    }
}
