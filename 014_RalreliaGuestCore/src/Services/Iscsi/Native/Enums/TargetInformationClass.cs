namespace Ralrelia.Guest.Core.Services.Iscsi.Native.Enums
{
    /// <summary>
    /// Stores the information that is being retrieved in a call to SetTargetInformation or GetTargetInformation.
    /// </summary>
    internal enum TargetInformationClass
    {
        /// <summary>
        /// Protocol type of Target.
        /// </summary>
        ProtocolType = 0,

        /// <summary>
        /// Target Alias for Target.
        /// </summary>
        TargetAlias = 1,

        /// <summary>
        /// Discovery Mechanisms set for Target.
        /// </summary>
        DiscoveryMechanisms = 2,

        /// <summary>
        /// Portal Groups for Target.
        /// </summary>
        PortalGroups = 3,

        /// <summary>
        /// Persistent Target Mappings for Target.
        /// </summary>
        PersistentTargetMappings = 4,

        /// <summary>
        /// Initiator Name for Target.
        /// </summary>
        InitiatorName = 5,

        /// <summary>
        /// Target Flags for Target.
        /// </summary>
        TargetFlags = 6,

        /// <summary>
        /// Login Options for Target.
        /// </summary>
        LoginOptions = 7
    }
}
