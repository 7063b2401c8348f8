using System.Runtime.InteropServices;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Transport address as the stack driver reads and writes it: the address family in the first
    /// byte, the port in bytes 2 and 3, and the raw address from offset 4 (4 bytes for IPv4, 16 for
    /// IPv6). Address must hold STACK_ADDRESS_LENGTH bytes before the struct is marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ICA_STACK_ADDRESS
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ICA_CONST.STACK_ADDRESS_LENGTH)]
        public byte[] Address;
    }
}
