/*
 * Handle flag bits for opening files; the only bit defined is the overlapped bit.
 */
namespace Obrotro.Utils.Kernel32
{
    public enum FILE_FLAGS : uint
    {
        NONE = 0x00000000,

        OVERLAPPED = 0x40000000,
        FILE_FLAG_OVERLAPPED = OVERLAPPED

    };
}
