using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using Ralrelia.Guest.Core.Components.Interfaces;
using Ralrelia.Guest.Core.Services;
using Ralrelia.Guest.Core.Services.Nt;
using Ralrelia.Guest.Core.Services.Nt.Internal;

namespace Ralrelia.Guest.Core.Tests
{
    /// <summary>
    /// The geometry and allocation of a FAT16 or FAT32 image, as its boot sector and first FAT
    /// give them: what a Windows file system driver would answer about the volume.
    /// </summary>
    internal class FatImage
    {
        private readonly byte[] _image;

        public FatImage(string path)
        {
            _image = File.ReadAllBytes(path);
            // Boot sector fields at their FAT offsets: 11 bytes per sector, 13 sectors per
            // cluster, 14 reserved sectors.
            BytesPerSector = BitConverter.ToUInt16(_image, 11);
            SectorsPerCluster = _image[13];
            ReservedSectors = BitConverter.ToUInt16(_image, 14);
            // A zero 16-bit FAT size at 22 means FAT32, which keeps the size at 36. The total
            // sector count at 19 or 32 works the same way.
            var fatSectors = BitConverter.ToUInt16(_image, 22) != 0 ? BitConverter.ToUInt16(_image, 22) : BitConverter.ToUInt32(_image, 36);
            var totalSectors = BitConverter.ToUInt16(_image, 19) != 0 ? BitConverter.ToUInt16(_image, 19) : BitConverter.ToUInt32(_image, 32);
            IsFat32 = BitConverter.ToUInt16(_image, 22) == 0;
            // The root directory is entries × 32 bytes, rounded up to whole sectors, and is zero
            // on FAT32. Example: 1 reserved sector, two 200-sector FATs and 512 entries at 512
            // bytes give 1 + 400 + 32 = 433.
            DataSector = ReservedSectors + _image[16] * fatSectors + (BitConverter.ToUInt16(_image, 17) * 32 + BytesPerSector - 1) / BytesPerSector;
            // Integer division drops a partial cluster at the end of the volume.
            Clusters = (totalSectors - DataSector) / SectorsPerCluster;
        }

        public uint BytesPerSector { get; }
        public uint SectorsPerCluster { get; }
        public uint ReservedSectors { get; }
        public bool IsFat32 { get; }
        public long DataSector { get; }
        public long Clusters { get; }

        /// <summary>
        /// The FAT entry of data cluster n (the FAT counts from 2) is its byte offset here.
        /// </summary>
        public long EntryOffset(long cluster) => ReservedSectors * BytesPerSector + (cluster + 2) * (IsFat32 ? 4 : 2);

        /// <summary>
        /// Cluster 0 here is FAT cluster 2, the first sector of the data area.
        /// </summary>
        public long ClusterOffset(long cluster) => (DataSector + cluster * SectorsPerCluster) * BytesPerSector;

        /// <summary>
        /// Any nonzero entry counts as used.
        /// </summary>
        public bool IsUsed(long cluster) => IsFat32 ? BitConverter.ToUInt32(_image, (int)EntryOffset(cluster)) != 0 : BitConverter.ToUInt16(_image, (int)EntryOffset(cluster)) != 0;
    }

    /// <summary>
    /// An image file opened by its device path (\\?\ and the path with backslashes), answering
    /// the volume controls the block devices send: the volume bitmap from the image's FAT, and
    /// lock, dismount and unlock as done.
    /// </summary>
    internal sealed class ImageFile : IOverlappedFile, IDisposable
    {
        /// <summary>
        /// Static, so it sums the sizes written by every ImageFile in the process.
        /// </summary>
        public static long BytesWritten;
        private readonly FileStream _stream;

        public ImageFile(string path, FileAccess access, FileShare share, FileMode mode, FileAttributes attributes, FileOptions options)
        {
            // Only three characters are dropped, so the prefix's last backslash becomes the root
            // slash: \\?\tmp\a.img opens /tmp/a.img.
            var file = path.Substring(3).Replace('\\', '/');
            _stream = new FileStream(file, mode, access, share);
            // The handle carries only the path. The bitmap and ntdll answers reparse the file
            // through it.
            Handle = new ImageHandle(file);
        }

        public SafeHandle Handle { get; }

        /// <summary>
        /// Completes later, as overlapped I/O does.
        /// </summary>
        public Task<uint> Read(IntPtr buffer, long offset, uint size, CancellationToken ct) => Task.Run(() =>
        {
            var bytes = new byte[size];
            // Position and Read must stay together, because concurrent tasks share one stream.
            lock (_stream)
            {
                _stream.Position = offset;
                // Near the end of the file fewer bytes come back, and only those are copied out.
                size = (uint)_stream.Read(bytes, 0, bytes.Length);
            }

            Marshal.Copy(bytes, 0, buffer, (int)size);
            return size;
        });

        public Task<uint> Write(IntPtr buffer, long offset, uint size, CancellationToken ct) => Task.Run(() =>
        {
            var bytes = new byte[size];
            // The caller's buffer is read on a pool thread, so it must stay valid until the task
            // completes.
            Marshal.Copy(buffer, bytes, 0, bytes.Length);
            lock (_stream)
            {
                _stream.Position = offset;
                _stream.Write(bytes, 0, bytes.Length);
            }

            Interlocked.Add(ref BytesWritten, size);
            return size;
        });

        /// <summary>
        /// Lock, dismount and unlock, or any other code, complete at once.
        /// </summary>
        public Task SimpleIoctl(uint code, CancellationToken cancellationToken) => Task.FromResult(0);

        public int SynchronousIoctl(uint code, IntPtr inBuffer, uint inBufferSize, IntPtr outBuffer, uint outBufferSize, out uint bytesReturned)
        {
            var image = new FatImage(((ImageHandle)Handle).Path);
            return VolumeBitmap(image.IsUsed, image.Clusters, inBuffer, outBuffer, outBufferSize, out bytesReturned);
        }

        /// <summary>
        /// Answers FSCTL_GET_VOLUME_BITMAP: from the starting cluster asked for, rounded down to a
        /// byte, as many bits as fit, and ERROR_MORE_DATA while clusters are left over.
        /// </summary>
        public static unsafe int VolumeBitmap(Func<long, bool> isUsed, long clusters, IntPtr inBuffer, IntPtr outBuffer, uint outBufferSize, out uint bytesReturned)
        {
            // Rounded down to a multiple of 8 so the first bit starts a byte: 13 becomes 8.
            var start = *(long*)inBuffer & ~7L;
            var output = (long*)outBuffer;
            // Layout: the starting cluster and the cluster count as two longs (16 bytes), then the
            // bits.
            var bits = (byte*)(output + 2);
            // Example: 70002 clusters, start 65280 and a 4096-byte buffer give min(4722, 32640) =
            // 4722 bits.
            var count = Math.Min(clusters - start, (outBufferSize - 16) * 8L);
            output[0] = start;
            // This is all clusters left from start, not just those returned, so the caller can
            // tell how many remain.
            output[1] = clusters - start;
            for (var i = 0L; i < count; i++)
            {
                // Each bit is cleared before it is set, so stale buffer content never shows as
                // used. Bits past count in the last byte keep whatever they held.
                bits[i / 8] = (byte)(bits[i / 8] & ~(1 << (int)(i % 8)) | (isUsed(start + i) ? 1 << (int)(i % 8) : 0));
            }

            // Rounded up to whole bytes: 4722 bits are 591 bytes, plus 16 gives 607.
            bytesReturned = (uint)(16 + (count + 7) / 8);
            return count < clusters - start ? Win32ErrorCodes.ErrorMoreData : Win32ErrorCodes.ErrorSuccess;
        }

        public void Dispose() => _stream.Dispose();

        /// <summary>
        /// Stands for no OS handle. Value 1 is neither 0 nor -1, so it reads as valid, and
        /// releasing it has nothing to close.
        /// </summary>
        private class ImageHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            public ImageHandle(string path) : base(true)
            {
                Path = path;
                SetHandle(new IntPtr(1));
            }

            public string Path { get; }

            protected override bool ReleaseHandle() => true;
        }

        /// <summary>
        /// What ntdll answers for an image's volume: its FILE_FS_FULL_SIZE_INFORMATION.
        /// </summary>
        public class Volumes : INtNativeMethods
        {
            /// <summary>
            /// Free clusters are counted from the FAT on each call. Caller and actual availability
            /// are the same, with no quota applied.
            /// </summary>
            public int NtQueryVolumeInformationFile(SafeHandle handle, ref IoStatusBlock statusBlock, IntPtr buffer, int bufferLength, FsInformationClass infoClass)
            {
                var image = new FatImage(((ImageHandle)handle).Path);
                var free = 0L;
                for (var cluster = 0L; cluster < image.Clusters; cluster++)
                {
                    free += image.IsUsed(cluster) ? 0 : 1;
                }

                Marshal.StructureToPtr(new FsFullSizeInformation
                {
                    TotalAllocationUnits = image.Clusters,
                    ActualAvailableAllocationUnits = free,
                    CallerAvailableAllocationUnits = free,
                    SectorsPerAllocationUnit = image.SectorsPerCluster,
                    BytesPerSector = image.BytesPerSector
                }, buffer, false);
                // 0 is STATUS_SUCCESS. The status block is left unset.
                return 0;
            }

            public int RtlNtStatusToDosError(int status) => throw new NotSupportedException();
            public void NtOpenDirectoryObject(out SafeHandle handle, int access, ref ObjectAttributes attributes) => throw new NotSupportedException();
            public void NtOpenSymbolicLinkObject(out SafeHandle handle, int access, ref ObjectAttributes attributes) => throw new NotSupportedException();
            public int NtQueryObject(SafeHandle handle, ObjectInformationClass infoClass, IntPtr buffer, int bufferSize, out int returnLength) => throw new NotSupportedException();
            public int NtQueryDirectoryObject(SafeHandle handle, IntPtr buffer, int bufferLength, bool returnSingleEntry, bool restartScan, ref int context, out int returnLength) => throw new NotSupportedException();
            public int NtQuerySymbolicLinkObject(SafeHandle link, ref UnicodeString target, out uint requiredLength) => throw new NotSupportedException();
        }
    }
}
