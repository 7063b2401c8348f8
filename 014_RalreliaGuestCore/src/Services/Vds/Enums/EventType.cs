namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// The VDS_NF_* event codes of a notification.
    /// </summary>
    public enum EventType : uint
    {
        VolumeArrive = 4,
        DiskArrive = 8,
    }
}
