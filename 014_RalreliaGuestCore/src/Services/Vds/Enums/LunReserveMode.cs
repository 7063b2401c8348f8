namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_LUN_RESERVE_MODE.
    /// </summary>
    public enum LunReserveMode
    {
        None = 0,
        ExclusiveReadWrite = 1,
        ExclusiveReadOnly = 2,
        SharedReadOnly = 3,
        SharedReadWrite = 4
    }
}
