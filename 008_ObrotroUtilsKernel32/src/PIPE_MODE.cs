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
        /// <summary>
        /// The winbase.h names; PIPE_ACCESS_MESSAGE, as callers write it, is the message type bit.
        /// </summary>
        PIPE_WAIT = WAIT, READMODE_MESSAGE = READ_MESSAGE, PIPE_READMODE_MESSAGE = READ_MESSAGE,
        PIPE_TYPE_MESSAGE = TYPE_MESSAGE, PIPE_ACCESS_MESSAGE = TYPE_MESSAGE,
    }
}
