namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_PACK_STATUS.
    /// </summary>
    public enum PackStatus
    {
        Unknown = 0,
        Online = 1,
        Offline = 4
    }
}
