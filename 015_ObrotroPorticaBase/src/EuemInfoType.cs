namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Represents the types of euem statistics that can be synchronized to the Broker
    ///
    /// The "End" and "Start" informational types also optionally allow 
    /// the caller to specify an "error code" as the duration value for the sync packet
    /// </summary>
    /// <remarks>
    /// This class corresponds to the native ESM_EUEM_ONE_DURATION_INFO structure
    /// defined in the IIE headers.  The C# version of this structure is called EuemOneDurationInfo.cs
    /// </remarks>
    public enum EuemInfoType
    {
        /// <summary>
        /// Values are implicit and count up from 0, so new members belong at the end so existing
        /// numbers stay the same.
        /// </summary>
        SessionCreationDurationEnd = 0,

        CredentialObtentionDuration,
        CredentialObtentionNetworkDuration,
        CredentialAuthenticationDuration,

        ProfileLoadDuration,

        LoginScriptExecutionDurationStart,
        LoginScriptExecutionDurationEnd,

        DeviceMappingDuration,
        PrinterCreationDuration,

        InitCompleteDuration,
        LauchRequestDuration,

        PNCredentialObtentionNetworkDuration,

        CredentialObtentionDurationStart,
        CredentialObtentionDurationEnd,

        ProfileLoadDurationStart,
        ProfileLoadDurationEnd,

        Logoff
    };
}
