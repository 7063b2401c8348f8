namespace Obrotro.Portica.Configuration
{
    /// <summary>
    /// Names of the connected client's values, which the session writes into the configuration (Portica.xsd).
    /// </summary>
    internal static class ConfigClient
    {
        /// <summary>
        /// Each constant is an absolute path under /Client and must match the element name in
        /// Portica.xsd. Changing a string moves the value to a different node.
        /// </summary>
        public const string KeyboardLayout = "/Client/KeyboardLayout";
        public const string KeyboardType = "/Client/KeyboardType";
        public const string PreferredIconBPP = "/Client/PreferredIconBPP";
        public const string KeyboardSubType = "/Client/KeyboardSubType";
        public const string KeyboardFunctionKey = "/Client/KeyboardFunctionKey";
        public const string InputLocale = "/Client/InputLocale";
        public const string MaxColorDepth = "/Client/MaxColorDepth";
        /// <summary>
        /// The resolution is split into two values, horizontal and vertical. Neither one alone
        /// gives the client size.
        /// </summary>
        public const string HorizontalResolution = "/Client/HorizontalResolution";
        public const string VerticalResolution = "/Client/VerticalResolution";
        public const string EncodingType = "/Client/EncodingType";
        public const string SerialNumber = "/Client/SerialNumber";
        public const string BuildNumber = "/Client/BuildNumber";
        public const string Version = "/Client/Version";
        public const string HardwareId = "/Client/HardwareId";
        public const string ProductId = "/Client/ProductId";
        public const string MousePresent = "/Client/MousePresent";
        public const string DoubleClick = "/Client/DoubleClick";
        public const string EnableWindowsKey = "/Client/EnableWindowsKey";
        public const string IsAutoReconnect = "/Client/IsAutoReconnect";
        public const string IsPassthrough = "/Client/IsPassthrough";
        public const string IsSeamless = "/Client/IsSeamless";
        public const string PromptForPassword = "/Client/PromptForPassword";
        public const string DisableCtrlAltDel = "/Client/DisableCtrlAltDel";
        public const string HighestVersion = "/Client/HighestVersion";
        public const string LowestVersion = "/Client/LowestVersion";
        public const string EncryptionLevel = "/Client/EncryptionLevel";
        /// <summary>
        /// AddressFamily and Address are stored as separate values. Readers need both to interpret
        /// the address.
        /// </summary>
        public const string AddressFamily = "/Client/AddressFamily";
        public const string Address = "/Client/Address";
        public const string Name = "/Client/Name";
        public const string WDVersionHigh = "/Client/WDVersionHigh";
        public const string IcaBufferLength = "/Client/IcaBufferLength";
        public const string Directory = "/Client/Directory";
    }
}
