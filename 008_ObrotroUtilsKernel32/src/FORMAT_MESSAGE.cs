/*
 * Option bits for Win32 FormatMessage; MAX_WIDTH_MASK covers the low byte, which lies below all of
 * the option bits.
 */
namespace Obrotro.Utils.Kernel32
{
    public enum FORMAT_MESSAGE : uint
    {
        ALLOCATE_BUFFER = 0x00000100,
        IGNORE_INSERTS = 0x00000200,
        FROM_STRING = 0x00000400,
        FROM_HMODULE = 0x00000800,
        FROM_SYSTEM = 0x00001000,
        ARGUMENT_ARRAY = 0x00002000,
        MAX_WIDTH_MASK = 0x000000FF
    }
}
