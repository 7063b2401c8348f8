/*
 * Codes for I/O operation kinds; zero is unspecified, one through six name stop to disconnect.
 */
namespace Obrotro.Portica.Base
{
    public enum IOType
    {
        IOUnspecified = 0x00,
        IOStop        = 0x01,
        IOConnect     = 0x02,
        IORead        = 0x03,
        IOWrite       = 0x04,
        IOUser        = 0x05,
        IODisconnect  = 0x06,
    }
}
