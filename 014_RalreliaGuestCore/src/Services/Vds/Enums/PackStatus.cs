namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_PACK_STATUS.
    /// </summary>
    public enum PackStatus
    {
    }
}
