namespace Ralrelia.Guest.Core.Services.Vds.Enums
{
    /// <summary>
    /// VDS_VOLUME_TYPE.
    /// </summary>
    public enum VolumeType
    {
        /// <summary>
        /// The value must match the native VDS_VOLUME_TYPE numbering, since it is read from VDS as
        /// is.
        /// </summary>
        Simple = 10,
    }
}
