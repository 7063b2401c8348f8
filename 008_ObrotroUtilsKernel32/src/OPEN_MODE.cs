/*
 * Open-mode bits for creating a named pipe, covering direction, instance and write options along
 * with security-access rights.
 */
namespace Obrotro.Utils.Kernel32
{
    public enum OPEN_MODE : uint
    {
        INBOUND = 0x00000001,
        OUTBOUND = 0x00000002,
        /// <summary>
        /// DUPLEX is INBOUND | OUTBOUND, that is 1 | 2 = 3.
        /// </summary>
        DUPLEX = 0x00000003,
        FIRST_PIPE_INSTANCE = 0x00080000,
        WRITE_THROUGH = 0x80000000,
        OVERLAPPED = 0x40000000,
        WRITE_DAC = 0x00040000,
        /// <summary>
        /// This has the same value as FIRST_PIPE_INSTANCE, so ToString of 0x00080000 may show
        /// either name.
        /// </summary>
        WRITE_OWNER = 0x00080000,
        ACCESS_SYSTEM_SECURITY = 0x01000000,
        /// <summary>
        /// The winbase.h names of the same bits.
        /// </summary>
        PIPE_ACCESS_DUPLEX = DUPLEX, FILE_FLAG_OVERLAPPED = OVERLAPPED, FILE_FLAG_FIRST_PIPE_INSTANCE = FIRST_PIPE_INSTANCE
    }
}
