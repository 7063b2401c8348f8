/*
 * Base class for block sources that are specific to a file system. The first use of Volume opens
 * the volume for reading with shared read and write access. The first read of any size property
 * queries its full-size information and passes it to the subclass's Initialize to set the block
 * geometry. Uri, FileFactory and NtNative are injected as properties and must be set before either
 * happens. Dispose releases the handle only if it was opened.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Uni.Core.Adapters.ioc.Castle.Facilities.PropertyInjection;
using Uni.Core.Base;
using Ralrelia.Guest.Core.BlockDevices.Interfaces;
using Ralrelia.Guest.Core.Components.Interfaces;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Nt;
using Ralrelia.Guest.Core.Services.Nt.Internal;
using Ralrelia.Guest.Core.Utilities;

namespace Ralrelia.Guest.Core.BlockDevices.Volumes
{
    internal abstract class FileSystemBlockSource : IBlockSource, IDisposable
    {
        /// <summary>
        /// Created on first access to Volume; the ScopedAction returns the file through
        /// FileFactory.Release when disposed.
        /// </summary>
        private readonly Lazy<ScopedAction<IOverlappedFile>> _handle;
        /// <summary>
        /// Computed once, on the first read of BlockSize, TotalBlocks or FreeBlocks.
        /// </summary>
        private readonly Lazy<BlockInfo> _info;

        [Injected]
        protected Uri Uri { get; private set; }

        [Injected]
        protected IOverlappedFileFactory FileFactory { get; private set; }

        [Injected]
        protected INtNativeMethods NtNative { get; private set; }

        protected FileSystemBlockSource()
        {
            _handle = new Lazy<ScopedAction<IOverlappedFile>>(OpenVolume);
            _info = new Lazy<BlockInfo>(Initialize);
        }

        private ScopedAction<IOverlappedFile> OpenVolume()
        {
            // Only the scheme changes to "volume"; the rest of the Uri is kept and then turned
            // into a local device path.
            var devicePath = new UriBuilder(Uri) {Scheme = "volume"}.Uri.ToLocalPath();
            // FileShare.ReadWrite lets other handles keep reading and writing the volume while
            // this one reads it.
            var fileHandle = FileFactory.Create(devicePath, FileAccess.Read, FileShare.ReadWrite, FileMode.Open);
            return ScopedAction.Create(fileHandle, FileFactory.Release);
        }

        #region IBlockSource implementation

        public uint BlockSize => _info.Value.BlockSize;

        public long TotalBlocks => _info.Value.TotalBlocks;

        public long FreeBlocks => _info.Value.FreeBlocks;

        public abstract IEnumerable<long> EnumerateUsedBlocks();

        /// <summary>
        /// The offset is a byte offset on the volume and is passed straight through, whatever the
        /// block size is.
        /// </summary>
        public virtual Task<uint> Read(IntPtr buffer, long offset, uint size, CancellationToken ct)
        {
            return Volume.Read(buffer, offset, size, ct);
        }
        #endregion

        protected internal virtual IOverlappedFile Volume => _handle.Value.Value;

        private unsafe BlockInfo Initialize()
        {
            var info = new FsFullSizeInformation();
            var ioStatusBlock = new IoStatusBlock();
            // The native call fills the stack struct through its address, and the size passed
            // tells it how large that struct is.
            NtNative.NtQueryVolumeInformationFile(Volume.Handle, ref ioStatusBlock, new IntPtr(&info),
                sizeof (FsFullSizeInformation), FsInformationClass.FullSize);

            return Initialize(info);
        }

        protected internal abstract BlockInfo Initialize(FsFullSizeInformation fsSizeInfo);

        /// <summary>
        /// Immutable geometry: block size in bytes, total block count and free block count.
        /// </summary>
        protected internal class BlockInfo
        {
            public BlockInfo(uint blockSize, long totalBlocks, long freeBlocks)
            {
                BlockSize = blockSize;
                TotalBlocks = totalBlocks;
                FreeBlocks = freeBlocks;
            }

            public uint BlockSize { get;  }

            public long TotalBlocks { get; }

            public long FreeBlocks { get; }
        }

        #region IDisposable Support

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Checking IsValueCreated avoids opening the volume only to close it again.
                if (_handle.IsValueCreated)
                    _handle.Value.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
