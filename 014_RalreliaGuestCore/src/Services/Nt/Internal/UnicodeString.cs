namespace Ralrelia.Guest.Core.Services.Nt.Internal
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// This struct maps to the UNICODE_STRING structure; the lengths count bytes, not characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct UnicodeString
    {
        /// <summary>
        /// The length of the string in bytes, without a terminating null.
        /// </summary>
        public ushort Length;

        /// <summary>
        /// The size of the buffer in bytes.
        /// </summary>
        public ushort MaximumLength;

        /// <summary>
        /// The characters.
        /// </summary>
        public IntPtr Buffer;

        /// <summary>
        /// Reads the characters; null when there is no buffer.
        /// </summary>
        /// <returns>The string.</returns>
        public override string ToString()
        {
            return Buffer == IntPtr.Zero ? null : Marshal.PtrToStringUni(Buffer, Length / 2);
        }
    }
}
