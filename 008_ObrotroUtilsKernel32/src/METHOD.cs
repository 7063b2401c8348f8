/*
 * Transfer methods for I/O control codes; the values 0 to 3 fit in a two-bit field.
 */
namespace Obrotro.Utils.Kernel32
{
    public enum METHOD : uint
    {
        BUFFERED = 0,
        IN_DIRECT = 1,
        OUT_DIRECT = 2,
        NEITHER = 3
    }
}
