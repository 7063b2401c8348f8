using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Vds.Enums;
using Ralrelia.Guest.Core.Services.Vds.Structs;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// Tagged union: Type at offset 0 selects which payload at offset 8 is valid, since all
    /// payloads share that storage. Read only the member matching Type; the others hold the same
    /// bytes reinterpreted.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct Notification
    {
        /// <summary>
        /// Type of the notification.
        /// </summary>
        [FieldOffset(0)] public NotificationType Type;

        /// <summary>
        /// Pack notification.
        /// </summary>
        [FieldOffset(8)] public PackNotification Pack;

        /// <summary>
        /// Disk notification.
        /// </summary>
        [FieldOffset(8)] public DiskNotification Disk;

        /// <summary>
        /// Volume notification.
        /// </summary>
        [FieldOffset(8)] public VolumeNotification Volume;

        /// <summary>
        /// Partition notification.
        /// </summary>
        [FieldOffset(8)] public PartitionNotification Partition;

        /// <summary>
        /// Drive letter notification.
        /// </summary>
        [FieldOffset(8)] public DriveLetterNotification DriveLetter;

        /// <summary>
        /// File system notification.
        /// </summary>
        [FieldOffset(8)] public FileSystemNotification FileSystem;

        /// <summary>
        /// Mount point notification.
        /// </summary>
        [FieldOffset(8)] public MountPointNotification MountPoint;

        /// <summary>
        /// Sub system notification.
        /// </summary>
        [FieldOffset(8)] public SubSystemNotification SubSystem;

        /// <summary>
        /// Controller notification.
        /// </summary>
        [FieldOffset(8)] public ControllerNotification Controller;

        /// <summary>
        /// Drive notification.
        /// </summary>
        [FieldOffset(8)] public DriveNotification Drive;

        /// <summary>
        /// LUN notification.
        /// </summary>
        [FieldOffset(8)] public LunNotification Lun;

        /// <summary>
        /// Port notification.
        /// </summary>
        [FieldOffset(8)] public PortNotification Port;

        /// <summary>
        /// Portal notification.
        /// </summary>
        [FieldOffset(8)] public PortalNotification Portal;

        /// <summary>
        /// Target notification.
        /// </summary>
        [FieldOffset(8)] public TargetNotification Target;

        /// <summary>
        /// Portal group notification.
        /// </summary>
        [FieldOffset(8)] public PortalGroupNotification PortalGroup;

        /// <summary>
        /// Service notification.
        /// </summary>
        [FieldOffset(8)] public ServiceNotification Service;
    }
}
