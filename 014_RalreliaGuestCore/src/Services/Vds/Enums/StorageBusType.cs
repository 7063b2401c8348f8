namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_STORAGE_BUS_TYPE.
    /// </summary>
    public enum StorageBusType
    {
    }
}
