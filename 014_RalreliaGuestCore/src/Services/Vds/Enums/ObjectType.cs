namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_OBJECT_TYPE, as passed to IVdsService.GetObject.
    /// </summary>
    public enum ObjectType
    {
        Unknown = 0,
        Provider = 1,
        Pack = 10,
        Volume = 11,
        VolumePlex = 12,
        Disk = 13
    }
}
