namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_NOTIFICATION_TARGET_TYPE: which payload a notification carries.
    /// </summary>
    public enum NotificationType
    {
        Volume = 11,
        Disk = 13,
    }
}
