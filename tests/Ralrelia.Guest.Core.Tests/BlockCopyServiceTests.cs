using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Ralrelia.Guest.Core.BlockDevices.Interfaces;
using Ralrelia.Guest.Core.Components.Interfaces;
using Ralrelia.Guest.Core.Installers;
using Ralrelia.Guest.Core.Services.Interfaces;
using Ralrelia.Guest.Core.Services.Nt;
using Ralrelia.Guest.Core.Services.Nt.Internal;
using Uni.Core.Adapters.ioc.Castle.Extensions;
using Uni.Core.Adapters.ioc.Castle.Facilities.PropertyInjection;
using Uni.Core.Adapters.ioc.Castle.Facilities.UriResolution;
using Uni.Core.Installers;
using Uni.Core.Interfaces;
using Uni.Core.Services;
using Xunit;

namespace Ralrelia.Guest.Core.Tests
{
    public class BlockCopyServiceTests
    {
        /// <summary>
        /// 4 KiB blocks, of which 0-2 and 10-311 are used, as the source; as the destination, the
        /// writes it was given.
        /// </summary>
        [UriScheme("blocks")]
        public class RecordedBlocks : IBlockSource, IBlockDestination
        {
            /// <summary>
            /// Static because source and destination are separate transient instances; a concurrent
            /// bag because writes may finish on several tasks.
            /// </summary>
            public static readonly ConcurrentBag<Tuple<long, uint>> Writes = new ConcurrentBag<Tuple<long, uint>>();

            public uint BlockSize => 4096;
            public long TotalBlocks => 1000;
            public long FreeBlocks => 695;
            /// <summary>
            /// 3 + 302 = 305 used blocks, and 1000 - 305 = 695 free, matching FreeBlocks.
            /// </summary>
            public IEnumerable<long> EnumerateUsedBlocks() => new long[] {0, 1, 2}.Concat(Enumerable.Range(10, 302).Select(b => (long)b));
            /// <summary>
            /// The read reports the full size; only the offsets and sizes of the writes are
            /// checked.
            /// </summary>
            public Task<uint> Read(IntPtr buffer, long offset, uint size, CancellationToken ct) => Task.Run(() => size);
            public Task<IDisposable> Lock(CancellationToken ct) => Task.FromResult<IDisposable>(null);

            public Task<uint> Write(IntPtr buffer, long offset, uint size, CancellationToken ct)
            {
                Writes.Add(Tuple.Create(offset, size));
                return Task.Run(() => size);
            }
        }

        /// <summary>
        /// The container as the layering service builds it, with the image files and their
        /// volumes in place of the devices and ntdll.
        /// </summary>
        private static WindsorContainer CreateContainer()
        {
            var container = new WindsorContainer();
            container.Kernel.AddMissingFacility<PropertyInjectionFacility>();
            container.Register(
                Component.For<IOverlappedFile>().ImplementedBy<ImageFile>().LifestyleTransient(),
                Component.For<INtNativeMethods>().ImplementedBy<ImageFile.Volumes>(),
                Component.For<IExecutionService>().ImplementedBy<ExecutionService>());
            // Installed after the registrations above: in Windsor the first registration for a
            // service is its default, so ImageFile and its volumes win over the devices and ntdll.
            container.Install(new GuestCoreInstaller(), new NtInstaller(), new BlockDeviceInstaller(), new TaskInstaller());
            return container;
        }

        [Fact]
        public async Task RunsOfUsedBlocksAreCopiedInWritesOfAtMostOneBuffer()
        {
            var container = CreateContainer();
            // Transient, so the source and destination URIs each resolve their own instance.
            container.Register(Component.For<IBlockSource, IBlockDestination>().ImplementedBy<RecordedBlocks>().LifestyleTransient());

            await container.Resolve<IBlockCopyService>().Clone(new Uri("blocks://source"), new Uri("blocks://destination"), CancellationToken.None, null);

            // Blocks 0-2 go in one write. The 302 blocks from 10 are split at 256 blocks (1 MiB):
            // 10-265, then 46 blocks from 266.
            Assert.Equal(
                new[] {Tuple.Create(0L, 3u * 4096), Tuple.Create(10L * 4096, 256u * 4096), Tuple.Create(266L * 4096, 46u * 4096)},
                RecordedBlocks.Writes.OrderBy(w => w.Item1));
        }

        [Theory]
        [InlineData("-F 16 -s 4 -a")] // the data area is off the cluster grid, so blocks are sectors
        [InlineData("-F 32 -s 1")] // blocks are clusters
        public async Task CloningAFatVolumeCopiesEveryUsedBlockInPlace(string format)
        {
            var directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(directory);
            try
            {
                var source = Path.Combine(directory, "source.img");
                var destination = Path.Combine(directory, "destination.img");
                // Needs mkfs.vfat on PATH. -C creates the image with 40960 blocks of 1 KiB, which
                // is 40 MiB.
                using (var mkfs = Process.Start(new ProcessStartInfo("mkfs.vfat", $"{format} -n CLONE -C {source} 40960") {UseShellExecute = false, RedirectStandardOutput = true}))
                {
                    mkfs.WaitForExit();
                    Assert.Equal(0, mkfs.ExitCode);
                }

                // A cluster in use: its FAT entry ends a chain, and it holds data.
                var image = new FatImage(source);
                using (var file = new FileStream(source, FileMode.Open))
                {
                    file.Position = image.EntryOffset(100);
                    // On FAT16 only the first two bytes are written; little-endian, these give
                    // 0xFFFF.
                    file.Write(BitConverter.GetBytes(0x0FFFFFFF), 0, image.IsFat32 ? 4 : 2);
                    file.Position = image.ClusterOffset(100);
                    var data = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("cluster 100 ", 40)));
                    // 40 copies of "cluster 100 " make 480 bytes, capped at one cluster.
                    file.Write(data, 0, (int)Math.Min(data.Length, image.SectorsPerCluster * image.BytesPerSector));
                }

                using (var file = File.Create(destination))
                {
                    // A zero-filled file of the source's size. It matches the source only if every
                    // non-zero source byte lies in a copied block.
                    file.SetLength(new FileInfo(source).Length);
                }

                // Static counter, reset before the clone so only this clone's writes are counted.
                ImageFile.BytesWritten = 0;
                await CreateContainer().Resolve<IBlockCopyService>().Clone(
                    new UriBuilder("fat", "localhost", -1, source).Uri,
                    new UriBuilder("volume", "localhost", -1, destination).Uri,
                    CancellationToken.None,
                    null);

                Assert.True(File.ReadAllBytes(source).SequenceEqual(File.ReadAllBytes(destination)));
                // At least one byte is written, and at most a tenth of the image: only the used
                // blocks are copied, not the whole volume.
                Assert.InRange(ImageFile.BytesWritten, 1, new FileInfo(source).Length / 10);
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }
    }
}
