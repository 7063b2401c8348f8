/*
 * Results returned by Win32 wait calls; WAIT_FAILED has every bit set, which is uint.MaxValue.
 */
namespace Obrotro.Utils.Kernel32
{
    public enum WAIT_RETURN : uint
    {
        WAIT_OBJECT_0 = 0,
        WAIT_ABANDONED = 0x00000080,
        WAIT_IO_COMPLETION = 0x000000C0,
        WAIT_TIMEOUT = 0x00000102,
        WAIT_FAILED = 0xFFFFFFFF
    }
}
