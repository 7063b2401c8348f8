using System;
using System.Collections.Generic;
using Uni.Core.Base.Interfaces;
using Ralrelia.Guest.Core.Services.VirtualDisks;

namespace Ralrelia.Guest.Core.Services.Vds.Interfaces
{
    /// <summary>
    /// Disk and volume operations over the Virtual Disk Service.
    /// </summary>
    public interface IVdsUtility
    {
        /// <summary>
        /// The loaded service; the first use waits until it is ready.
        /// </summary>
        IVdsService Service { get; }

        VdsSwProvider BasicProvider { get; }

        IEnumerable<VdsVolume> EnumerateVolumes(IVdsDisk disk);

        VdsVolume GetVolume(string path);

        VdsDisk GetDiskByDevicePath(string path);

        /// <summary>
        /// Takes the volume offline and returns the access paths it removed, the last one on top.
        /// </summary>
        Stack<string> OfflineVolume(VdsVolume volume);

        /// <summary>
        /// Attaches the virtual disk and waits up to the timeout for VDS to report it; disposing
        /// the result detaches it again unless it was committed.
        /// </summary>
        ITransaction<VdsDisk> Attach(IVirtualDisk vDisk, VirtualDiskAttachOptions options, TimeSpan timeout);
    }
}
