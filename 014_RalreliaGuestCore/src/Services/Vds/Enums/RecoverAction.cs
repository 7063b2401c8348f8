namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_RECOVER_ACTION asked of a client by a service notification.
    /// </summary>
    public enum RecoverAction
    {
    }
}
