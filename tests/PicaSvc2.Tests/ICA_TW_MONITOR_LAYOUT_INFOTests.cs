using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Obrotro.Portica.ICA;
using Obrotro.Utils.Kernel32;
using Xunit;

namespace PicaSvc2.Tests
{
    public class ICA_TW_MONITOR_LAYOUT_INFOTests
    {
        [Fact]
        public void LayoutReadFromTheStackIsHandedOnAfterTheHeadroom()
        {
            // Header (cbHdrSize 8, Size 40) and two monitors of two 8-byte rectangles each.
            byte[] layout = new byte[40];
            BitConverter.GetBytes(8u).CopyTo(layout, 0);
            BitConverter.GetBytes(40u).CopyTo(layout, 4);
            // Each filler byte differs by position, so a copy shifted by even one byte fails the
            // comparison.
            for (int i = 8; i < layout.Length; i++)
            {
                layout[i] = (byte)i;
            }
            ICA_TW_MONITOR_LAYOUT_INFO info = new ICA_TW_MONITOR_LAYOUT_INFO();
            IntPtr native = Marshal.AllocHGlobal(layout.Length);
            Marshal.Copy(layout, 0, native, layout.Length);
            // The native block is freed straight after, so FromPtr must keep its own copy of the
            // layout.
            info.FromPtr(native);
            Marshal.FreeHGlobal(native);
            Assert.Equal(40u, info.Size);

            const uint headroom = 4;
            using (UnmanagedBuffer buffer = new UnmanagedBuffer(info.Size + headroom, MethodBase.GetCurrentMethod()))
            {
                info.ToUnmanagedBuffer(buffer, headroom);
                // 4 bytes of headroom plus the 40-byte layout.
                Assert.Equal(44u, buffer.Length);
                Assert.Equal(layout, buffer.ToByteArray().Skip((int)headroom).ToArray());
            }

            // A session whose layout was never read sends nothing.
            using (UnmanagedBuffer buffer = new UnmanagedBuffer(headroom, MethodBase.GetCurrentMethod()))
            {
                new ICA_TW_MONITOR_LAYOUT_INFO().ToUnmanagedBuffer(buffer, headroom);
                // Length is 0, not 4: when there is no layout, even the headroom does not count as
                // filled.
                Assert.Equal(0u, buffer.Length);
            }
        }
    }
}
