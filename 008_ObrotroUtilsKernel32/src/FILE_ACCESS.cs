/*
 * Access-right bit flags for Win32 file and pipe handles, held in a uint enum so that members can
 * be OR-ed together and passed to native calls.
 */
namespace Obrotro.Utils.Kernel32
{
    public enum FILE_ACCESS : uint
    {
        NONE = 0x00000000,

        READ_DATA = (0x0001),  // file & pipe

        WRITE_DATA = (0x0002),  // file & pipe

        APPEND_DATA = (0x0004),  // file

        READ_EA = (0x0008),  // file & directory

        WRITE_EA = (0x0010),  // file & directory

        EXECUTE = (0x0020),  // file

        READ_ATTRIBUTES = (0x0080),  // all

        WRITE_ATTRIBUTES = (0x0100),  // all

        READ_CONTROL = (0x00020000),
        /// <summary>
        /// Both standard-rights members alias READ_CONTROL, so each of them adds bit 0x00020000 to
        /// the composite masks below.
        /// </summary>
        STANDARD_RIGHTS_READ = (READ_CONTROL),
        STANDARD_RIGHTS_WRITE = (READ_CONTROL),
        SYNCHRONIZE = (0x00100000),
        /// <summary>
        /// The read and write masks share READ_CONTROL and SYNCHRONIZE, so GENERIC_READ |
        /// GENERIC_WRITE gives their union and not their sum.
        /// </summary>
        GENERIC_WRITE = (STANDARD_RIGHTS_WRITE | WRITE_DATA | WRITE_ATTRIBUTES | WRITE_EA | APPEND_DATA | SYNCHRONIZE),// $00120116
        GENERIC_READ = (STANDARD_RIGHTS_READ | READ_DATA | READ_ATTRIBUTES | READ_EA | SYNCHRONIZE),// $00120089
        /// <summary>
        /// The winnt.h names of the same rights.
        /// </summary>
        FILE_READ_DATA = READ_DATA, FILE_WRITE_DATA = WRITE_DATA, FILE_APPEND_DATA = APPEND_DATA, FILE_READ_EA = READ_EA,
        FILE_WRITE_EA = WRITE_EA, FILE_READ_ATTRIBUTES = READ_ATTRIBUTES, FILE_WRITE_ATTRIBUTES = WRITE_ATTRIBUTES,
    }
}
