using System;
using System.Runtime.InteropServices;

namespace Obrotro.Utils.Kernel32
{
    public static class Memory
    {
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        public static extern void CopyMemory(IntPtr destination, IntPtr source, uint length);

        /// <summary>
        /// A call into kernel32 cannot be dropped by the compiler as a dead store, so the bytes
        /// are cleared even when the memory is freed right after.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlZeroMemory")]
        public static extern void SecureZeroMem(IntPtr destination, uint length);
    }
}
