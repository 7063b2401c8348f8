/*
 * Digest choices for an iSCSI connection: none, or a CRC32C checksum.
 */
namespace Ralrelia.Guest.Core.Services.Iscsi.Native.Enums
{
    internal enum DigestType
    {
        None = 0,
        Crc32C = 1
    }
}
