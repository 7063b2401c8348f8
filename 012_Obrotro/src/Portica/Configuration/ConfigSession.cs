namespace Obrotro.Portica.Configuration
{
    /// <summary>
    /// Names of the session's values in the configuration (Portica.xsd).
    /// </summary>
    internal static class ConfigSession
    {
        /// <summary>
        /// Each constant is an absolute path under /Session and must match the element name in
        /// Portica.xsd.
        /// </summary>
        public const string Username = "/Session/Username";
        public const string Domain = "/Session/Domain";
        public const string InitialProgram = "/Session/InitialProgram";
        public const string PublishedName = "/Session/PublishedName";
        public const string WorkDirectory = "/Session/WorkDirectory";
        /// <summary>
        /// The WanScaler values come in pairs, a ProtocolVersion and a Flags entry for each link
        /// (ICA client, client WS, server WS, CPS server). Add or remove them together.
        /// </summary>
        public const string WanScalerIcaClientProtocolVersion = "/Session/WanScalerIcaClientProtocolVersion";
        public const string WanScalerIcaClientFlags = "/Session/WanScalerIcaClientFlags";
        public const string WanScalerClientWsProtocolVersion = "/Session/WanScalerClientWsProtocolVersion";
        public const string WanScalerClientWsFlags = "/Session/WanScalerClientWsFlags";
        public const string WanScalerServerWsProtocolVersion = "/Session/WanScalerServerWsProtocolVersion";
        public const string WanScalerServerWsFlags = "/Session/WanScalerServerWsFlags";
        public const string WanScalerCpsServerProtocolVersion = "/Session/WanScalerCpsServerProtocolVersion";
        public const string WanScalerCpsServerFlags = "/Session/WanScalerCpsServerFlags";
        public const string WanScalerCompressionDisabled = "/Session/WanScalerCompressionDisabled";
        public const string WanScalerPrinterCompressionDisabled = "/Session/WanScalerPrinterCompressionDisabled";
        public const string WanScalerSessionReliabilityDisabled = "/Session/WanScalerSessionReliabilityDisabled";

        /// <summary>
        /// Not held in the document: ConfigurationManager.GetDynamicNumber64Value answers it from the live session.
        /// </summary>
        public const string DynamicTimeSinceLastUserInputMsec = "/Session/DynamicTimeSinceLastUserInputMsec";
    }
}
