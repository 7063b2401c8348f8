/*
 * Writes raw blocks to a volume opened by path from a volume-scheme URI. Lock is meant to precede
 * writing: it sends the lock-volume control code, retrying once a second while the failure is
 * access denied. It returns a scope whose disposal dismounts and then unlocks the volume. Unlock
 * uses _handle, so the lock scope has to be disposed before Dispose closes the handle.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Uni.Core.Adapters.ioc.Castle.Facilities.UriResolution;
using Uni.Core.Base;
using Uni.Core.Base.Interfaces;
using Uni.Core.Interfaces;
using Ralrelia.Guest.Core.BlockDevices.Interfaces;
using Ralrelia.Guest.Core.Components.Interfaces;
using Ralrelia.Guest.Core.Services;
using Uni.Core.Lifecycle;
using Ralrelia.Guest.Core.Utilities;

namespace Ralrelia.Guest.Core.BlockDevices
{
    [UriScheme(DeviceUri.VolumeScheme)]
    public sealed class VolumeBlockDestination : IBlockDestination, IDisposable
    {
        private readonly IExecutionService _execution;
        private IDisposableValue<IOverlappedFile> _handle;

        public VolumeBlockDestination(
            Uri uri,
            IOverlappedFileFactory fileFactory,
            IExecutionService execution)
        {
            _execution = execution;
            _handle = fileFactory.ScopeResultOf(
                x => x.Create(
                    DeviceUri.ToLocalPath(uri),
                    FileAccess.ReadWrite,
                    FileShare.ReadWrite,
                    FileMode.Open,
                    FileAttributes.Normal));
        }

        public async Task<IDisposable> Lock(CancellationToken ct)
        {
            var attempts = 0;
            // Each access-denied failure increments the counter, so retries are allowed for the
            // first five such failures. Any other error stops the retrying at once, because the
            // short-circuit skips the increment and the test fails.
            await _execution.Repeat(
                    async () => await _handle.Value.SimpleIoctl(DeviceControlCodes.LockVolume, default))
                .Every(TimeSpan.FromSeconds(1))
                .While(e =>
                    (e as Win32Exception)?.NativeErrorCode == 5 /* ERROR_ACCESS_DENIED */ &&
                    ++attempts <= 5 /* 5 seconds is about all I'm willing to wait */)
                .CanceledBy(ct)
                .Execute();

            // The unlock runs synchronously on disposal, and is not cancelable so the dismount always runs.
            return ScopedAction.Create(ct, c => Unlock(default).GetAwaiter().GetResult());
        }

        public Task<uint> Write(IntPtr buffer, long offset, uint size, CancellationToken ct)
        {
            return _handle.Value.Write(buffer, offset, size, ct);
        }

        public void Dispose()
        {
            _handle?.Dispose();
            _handle = null;
        }

        /// <summary>
        /// The dismount honours the token, but the unlock in finally uses a default token, so it is
        /// still sent after a failed or canceled dismount.
        /// </summary>
        private async Task Unlock(CancellationToken ct)
        {
            try
            {
                await _handle.Value.SimpleIoctl(DeviceControlCodes.DismountVolume, ct);
            }
            finally
            {
                // Attempt to unlock even if dismount failed
                await _handle.Value.SimpleIoctl(DeviceControlCodes.UnlockVolume, default);
            }
        }
    }
}
