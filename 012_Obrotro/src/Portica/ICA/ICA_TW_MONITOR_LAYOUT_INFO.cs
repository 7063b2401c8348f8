using System;
using System.Runtime.InteropServices;

using Obrotro.Utils.Kernel32;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Client monitor layout as the stack returns it: a header of cbHdrSize bytes holding
    /// cbHdrSize and the Size in bytes of the whole layout, followed by one ICA_TW_MONITOR_INFO per
    /// monitor. The layout is kept as read, to be handed on to the thinwire channel unchanged.
    /// </summary>
    internal struct ICA_TW_MONITOR_LAYOUT_INFO
    {
        public uint cbHdrSize;
        public uint Size;
        private byte[] _layout;

        /// <summary>
        /// Copies the layout out of ptr, so the native buffer can be freed right afterwards.
        /// </summary>
        public void FromPtr(IntPtr ptr)
        {
            cbHdrSize = (uint)Marshal.ReadInt32(ptr);
            Size = (uint)Marshal.ReadInt32(ptr, sizeof(uint));
            _layout = new byte[Size];
            Marshal.Copy(ptr, _layout, 0, _layout.Length);
        }

        /// <summary>
        /// Writes the layout into buffer from offset on and sets the buffer's Length to its end.
        /// The buffer must hold offset + Size bytes. Without a layout read, Length stays 0.
        /// </summary>
        public void ToUnmanagedBuffer(UnmanagedBuffer buffer, uint offset)
        {
            if (_layout == null || _layout.Length == 0)
            {
                return;
            }
            Marshal.Copy(_layout, 0, IntPtr.Add(buffer.Address, (int)offset), _layout.Length);
            buffer.Length = offset + Size;
        }
    }
}
