namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// The one-byte MBR partition type code.
    /// </summary>
    public enum MbrPartitionType : byte
    {
        Unused = 0x00,
        Fat12 = 0x01,
        Fat16 = 0x04,
        Extended = 0x05,
        Ifs = 0x07,
        Fat32 = 0x0b
    }
}
