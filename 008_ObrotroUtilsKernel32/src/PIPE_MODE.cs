namespace Obrotro.Utils.Kernel32
{
    public enum PIPE_MODE : uint
    {
        /// <summary>
        /// WAIT and BYTE are both zero; they are defaults, not testable bits.
        /// </summary>
        WAIT = 0x00000000,
        NO_WAIT = 0x00000001,
        BYTE = 0x00000000,
        READ_MESSAGE = 0x00000002,
        TYPE_MESSAGE = 0x00000004,
        MESSAGE = READ_MESSAGE | TYPE_MESSAGE,
    }
}
