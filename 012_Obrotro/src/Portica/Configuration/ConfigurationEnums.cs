namespace Obrotro.Portica.Configuration
{
    /// <summary>
    /// State of a policy setting.
    /// </summary>
    public enum PolicyState
    {
        /// <summary>
        /// Enabled is zero, so a default-initialised value reads as enabled rather than unknown.
        /// </summary>
        enabled = 0,
        disabled = 1,
        notconfigured = 2,
        unknown = 3
    }

    /// <summary>
    /// Registry access rights.
    /// </summary>
    [System.Flags]
    internal enum RegistryAccess
    {
        QueryValue = 0x0001,
        SetValue = 0x0002,
        CreateSubKey = 0x0004,
        EnumerateSubKey = 0x0008,
        Notify = 0x0010,
        CreateLink = 0x0020,
        /// <summary>
        /// Wow64_32Key and Wow64_64Key are exclusive view selectors; Wow64Res is their union and
        /// serves as a mask.
        /// </summary>
        Wow64_32Key = 0x0200,
        Wow64_64Key = 0x0100,
        Wow64Res = 0x0300
    }

    /// <summary>
    /// Result of a configuration operation.
    /// </summary>
    public enum Status
    {
        Success = 0,
        Error = 1,
        ValueNotFound = 2,
        InvalidType = 3,
        IncorrectType = 4,
        InvalidState = 5,
        InvalidValue = 6,
        InvalidXml = 7
    }

    /// <summary>
    /// Type of a policy value.
    /// </summary>
    public enum ValueType
    {
        /// <summary>
        /// PVT_ERROR is negative so it never collides with a real value type.
        /// </summary>
        PVT_ERROR = -1,
        PVT_BOOLEAN = 0,
        PVT_NUMBER = 1,
        PVT_STRING = 2,
        PVT_MULTISTRING = 3,
        PVT_BINARY = 4,
        PVT_POLICY = 5,
        PVT_UINT64 = 6,
        PVT_ENUM = 7
    }
}
