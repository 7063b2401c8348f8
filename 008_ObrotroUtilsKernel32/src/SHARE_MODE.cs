/*
 * Sharing bits for opening files; ALL combines read, write and delete, which gives 7.
 */
namespace Obrotro.Utils.Kernel32
{
    public enum SHARE_MODE : uint
    {
        NONE = 0x00000000,
        READ = 0x00000001,
        WRITE = 0x00000002,
        DELETE = 0x00000004,
        ALL = READ | WRITE | DELETE,
    }
}
