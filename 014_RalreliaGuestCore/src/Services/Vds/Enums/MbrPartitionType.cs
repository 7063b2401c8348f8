namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// The one-byte MBR partition type code.
    /// </summary>
    public enum MbrPartitionType : byte
    {
        Ifs = 0x07,
    }
}
