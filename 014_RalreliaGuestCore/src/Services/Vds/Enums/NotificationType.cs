namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_NOTIFICATION_TARGET_TYPE: which payload a notification carries.
    /// </summary>
    public enum NotificationType
    {
        Unknown = 0,
        Pack = 10,
        Volume = 11,
        Disk = 13,
        SubSystem = 30,
        Controller = 31,
        Drive = 32,
        Lun = 33,
        Port = 35,
        Portal = 36,
        Target = 37,
        PortalGroup = 38,
        Partition = 60,
        DriveLetter = 61,
        FileSystem = 62,
        MountPoint = 63,
        Service = 200
    }
}
