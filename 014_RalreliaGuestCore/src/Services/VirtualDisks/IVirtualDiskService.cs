using Uni.Core.Base.Interfaces;

namespace Ralrelia.Guest.Core.Services.VirtualDisks
{
    public interface IVirtualDiskService
    {
        /// <summary>
        /// By default no drive letter is assigned and the attach is permanent.
        /// </summary>
        ITransaction Attach(IVirtualDisk disk, VirtualDiskAttachOptions options = VirtualDiskAttachOptions.NoDriveLetter | VirtualDiskAttachOptions.Permanent);
        void Detach(IVirtualDisk disk);


        /// <summary>
        /// Opens a virtual disk
        /// </summary>
        /// <param name="path"></param>
        /// <param name="openForDetach">Permits the virtual disk to be detached if true.</param>
        /// <returns></returns>
        IVirtualDiskHolder Open(string path, VirtualDiskOpenMode mode = VirtualDiskOpenMode.ReadWrite, bool openForDetach=false);
        /// <summary>
        /// Caller must dispose the returned holder.
        /// </summary>
        IVirtualDiskHolder Create(string path, ulong size, DeviceType type = DeviceType.VHD);
        /// <summary>
        /// Creates a differencing disk on top of parentPath.
        /// </summary>
        IVirtualDiskHolder CreateDiff(string path, string parentPath);
    }
}
