namespace Obrotro.Diagnostics.Wmi
{
    /// <summary>
    /// WMI Event type.
    /// </summary>
    public enum ICAServiceUpdateType
    {
        /// <summary>
        /// Order matches the WMI event kinds raised for a session object.
        /// </summary>
        Create,
        Modify,
        Delete
    }
}
