namespace Obrotro.Diagnostics.Wmi
{
    /// <summary>
    /// Publish/Revoke WMI object.
    /// </summary>
    public interface IWmiPublisher
    {
        /// <summary>
        /// Publish the object
        /// </summary>
        void Publish(Obrotro_WMIObject obj);

        /// <summary>
        /// Revoke the object.
        /// </summary>
        /// <param name="obj"></param>
        void Revoke(Obrotro_WMIObject obj);
    }
}
