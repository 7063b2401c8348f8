namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_PARTITION_STYLE. A disk that is not initialized reports 0, here Raw.
    /// </summary>
    public enum PartitionStyle
    {
        Raw = 0,
        Mbr = 1,
        Gpt = 2
    }
}
