namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VIRTUAL_STORAGE_TYPE_DEVICE_* of a virtual disk.
    /// </summary>
    public enum VirtualDeviceType
    {
    }
}
