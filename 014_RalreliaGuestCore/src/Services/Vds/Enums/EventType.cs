namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// The VDS_NF_* event codes of a notification.
    /// </summary>
    public enum EventType : uint
    {
        PackArrive = 1,
        PackDepart = 2,
        PackModify = 3,
        VolumeArrive = 4,
        VolumeDepart = 5,
        VolumeModify = 6,
        VolumeRebuildingProgress = 7,
        DiskArrive = 8,
        DiskDepart = 9,
        DiskModify = 10
    }
}
