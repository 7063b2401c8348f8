/*
 * Resolves a "volume" URI to a block source for the file system on it. It asks the volume for its
 * file system name and, if none is reported, brings the volume online and asks once more. It then
 * resolves an IBlockSource under the same path with the lowercased name as the scheme; for
 * example, "NTFS" becomes "ntfs", which NtfsBlockSource handles. Every member forwards to that
 * resolved source, and Dispose releases it through the scope.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using Uni.Core.Adapters.ioc.Castle.Facilities.Injectable;
using Uni.Core.Adapters.ioc.Castle.Facilities.UriResolution;
using Uni.Core.Lifecycle;
using Ralrelia.Guest.Core.BlockDevices.Interfaces;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.Core.Utilities;

namespace Ralrelia.Guest.Core.BlockDevices.Volumes
{
    [UriScheme("volume")]
    internal sealed class VolumeBlockSource : IBlockSource, IDisposable
    {
        private readonly ResultHolder<IUriResolver, IBlockSource> _source;
        
        public VolumeBlockSource(Uri uri, IUriResolver uriResolver, INativeMethods nativeMethods, IVolumeService volumeService)
        {
            // The volume query is given a root path that ends in a backslash.
            var volumePath = uri.ToLocalPath() + "\\";
            var fsName = GetFilesystemName(nativeMethods, volumePath);
            // A null result means the volume reported an invalid parameter or not being ready, so
            // it is brought online and asked once more.
            if (fsName == null)
            {
                volumeService.Online(volumePath);
                fsName = GetFilesystemName(nativeMethods, volumePath);
            }

            // Only the scheme changes; the original AbsolutePath is kept. _source holds the
            // resolved source until Dispose.
            _source = uriResolver.ScopeResultOf(x => x.Resolve<IBlockSource>(new UriBuilder
                                                                             {
                                                                                Scheme = fsName.ToLowerInvariant(),
                                                                                Path = uri.AbsolutePath
                                                                             }.Uri));
        }

        public uint BlockSize => _source.Value.BlockSize;

        public long TotalBlocks => _source.Value.TotalBlocks;

        public long FreeBlocks => _source.Value.FreeBlocks;

        public IEnumerable<long> EnumerateUsedBlocks()
        {
            return _source.Value.EnumerateUsedBlocks();
        }

        public Task<uint> Read(IntPtr buffer, long offset, uint size, CancellationToken ct)
        {
            return _source.Value.Read(buffer, offset, size, ct);
        }

        private static string GetFilesystemName(INativeMethods nativeMethods, string volumePath)
        {
            // The capacity of 64 characters is also passed as the size of the name buffer.
            var fileSystemNameBuffer = new StringBuilder(64);

            var result = nativeMethods.GetVolumeInformation(
                volumePath,
                null,
                0,
                out _,
                out _,
                out _,
                fileSystemNameBuffer,
                fileSystemNameBuffer.Capacity);

            switch (result)
            {
                case Win32ErrorCodes.ErrorSuccess:
                    return fileSystemNameBuffer.ToString();

                // These two codes mean that no file system name is known yet, and the constructor
                // then tries Online. Any other failure is thrown as a Win32Exception.
                case Win32ErrorCodes.ErrorInvalidParameter:
                case Win32ErrorCodes.ErrorNotReady:
                    return null;

                default:
                    throw new global::System.ComponentModel.Win32Exception(result);
            }
        }

        public void Dispose()
        {
            _source.Dispose();
        }
    }
}
