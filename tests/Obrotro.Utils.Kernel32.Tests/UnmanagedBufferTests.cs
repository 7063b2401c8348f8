using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Obrotro.Utils.Kernel32;
using Xunit;

namespace Obrotro.Utils.Kernel32.Tests
{
    public class UnmanagedBufferTests
    {
        /// <summary>
        /// Sequential layout keeps Id at offset 0; with Flags and padding Marshal.SizeOf gives 8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct Info { public int Id; public short Flags; }

        [Fact]
        public void AllocCopyLaysOutTheStructFollowedByTheArrayAndReadsTheStructBack()
        {
            var info = new Info { Id = 0x11223344, Flags = 7 };
            using (var buffer = UnmanagedBuffer.AllocCopy(info, new byte[] { 1, 2, 3 }, MethodBase.GetCurrentMethod()))
            {
                uint size = (uint)Marshal.SizeOf<Info>();
                Assert.Equal(size + 3, buffer.Length);
                byte[] bytes = buffer.ToByteArray();
                // On a little-endian machine the low byte of Id, 0x44, comes first.
                Assert.Equal(0x44, bytes[0]);
                Assert.Equal(new byte[] { 1, 2, 3 }, new[] { bytes[size], bytes[size + 1], bytes[size + 2] });

                var read = new Info();
                Assert.True(buffer.ToStructure(0, ref read));
                Assert.Equal(info, read);
            }
        }

        [Fact]
        public void ReadsStopAtTheFilledLengthAndWritesMoveIt()
        {
            using (var buffer = new UnmanagedBuffer(16, MethodBase.GetCurrentMethod()))
            {
                var read = new Info { Id = 5 };
                // A new buffer has nothing filled yet, so the read fails and resets the target to
                // its default.
                Assert.False(buffer.ToStructure(0, ref read));
                Assert.Equal(new Info(), read);

                // Eight bytes at offset 8 fill the buffer to exactly 16; at 9 or 17 the write
                // would end past the capacity.
                Assert.True(buffer.ToPtr(new Info { Id = 9 }, 8));
                Assert.Equal(16u, buffer.Length);
                Assert.False(buffer.ToPtr(new Info(), 9));
                Assert.False(buffer.ToPtr(new Info(), 17));
                Assert.True(buffer.ToStructure(8, ref read));
                Assert.Equal(9, read.Id);
                Assert.False(buffer.ToStructure(17, ref read));

                // Length cannot be set past the capacity and stays at 16.
                buffer.Length = 100;
                Assert.Equal(16u, buffer.Length);
            }
        }

        [Fact]
        public void AnOverrunOfTheRearGuardIsReportedWithTheAllocatingMethod()
        {
            using (var buffer = new UnmanagedBuffer(4, MethodBase.GetCurrentMethod()))
            {
                // Address + 4 is the first byte past the usable space, inside the rear guard.
                // Flipping every bit makes sure the byte changes, and restoring it makes the
                // buffer valid again.
                IntPtr past = buffer.Address + 4;
                byte kept = Marshal.ReadByte(past);
                Marshal.WriteByte(past, (byte)(kept ^ 0xFF));

                var e = Assert.Throws<UnmanagedBufferGuardException>(() => buffer.Valid);
                Assert.Contains("rear guard", e.Message);
                Assert.Contains(nameof(AnOverrunOfTheRearGuardIsReportedWithTheAllocatingMethod), e.Message);

                Marshal.WriteByte(past, kept);
                Assert.True(buffer.Valid);
            }
        }
    }
}
