namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_LUN_RESERVE_MODE.
    /// </summary>
    public enum LunReserveMode
    {
    }
}
