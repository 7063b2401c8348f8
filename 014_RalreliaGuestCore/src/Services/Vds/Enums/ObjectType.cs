namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_OBJECT_TYPE, as passed to IVdsService.GetObject.
    /// </summary>
    public enum ObjectType
    {
        Volume = 11,
        Disk = 13
    }
}
