/*
 * Writes raw data to a whole disk named by a disk-scheme URI. The constructor opens the device
 * path for shared read/write. Lock takes each volume on the disk offline through the VDS utility
 * and then cleans the disk. Write forwards straight to the opened handle at the given byte offset.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Uni.Core.Adapters.ioc.Castle.Facilities.UriResolution;
using Uni.Core.Base;
using Uni.Core.Base.Extensions;
using Uni.Core.Lifecycle;
using Ralrelia.Guest.Core.BlockDevices.Interfaces;
using Ralrelia.Guest.Core.Components.Interfaces;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Vds.Interfaces;
using Ralrelia.Guest.Core.Utilities;

namespace Ralrelia.Guest.Core.BlockDevices
{
    [UriScheme(DeviceUri.DiskScheme)]
    public sealed class DiskBlockDestination : IBlockDestination, IDisposable
    {
        private readonly IVdsUtility _vds;
        private readonly string _path;
        private ResultHolder<IOverlappedFileFactory, IOverlappedFile> _handle;

        public DiskBlockDestination(Uri uri, IOverlappedFileFactory fileFactory, IVdsUtility vds)
        {
            _vds = vds;
            _path = DeviceUri.ToLocalPath(uri);
            _handle = fileFactory.ScopeResultOf(
                x => x.Create(_path, FileAccess.ReadWrite, FileShare.ReadWrite, FileMode.Open, FileAttributes.Normal));
        }

        /// <summary>
        /// The disk is looked up by the same local path the handle was opened with, so the volumes
        /// taken offline are those of the device being written.
        /// </summary>
        public async Task<IDisposable> Lock(CancellationToken ct)
        {
            var disk = _vds.GetDiskByDevicePath(_path);
            foreach (var volume in _vds.EnumerateVolumes(disk))
            {
                _vds.OfflineVolume(volume);
            }

            await disk.Clean(true, true, false);

            // There is no scope to release after locking, so callers disposing the returned value
            // must tolerate null.
            return null;
        }

        public Task<uint> Write(IntPtr buffer, long offset, uint size, CancellationToken ct)
        {
            return _handle.Value.Write(buffer, offset, size, ct);
        }

        public void Dispose()
        {
            // The null-conditional makes a second Dispose do nothing, but Write after Dispose
            // fails because _handle is then null.
            _handle?.Dispose();
            _handle = null;
        }
    }
}
