namespace Ralrelia.Guest.Core.Services.Iscsi.Native.Enums
{
    using System.ComponentModel;

    /// <summary>
    /// This maps to the ISCSI_ERROR enumeration that the iSCSI DLL uses. This needs to be a signed int.
    /// </summary>
    internal enum IscsiError
    {
        /// <summary>
        /// Nonspecific error.
        /// </summary>
        [Description("Nonspecific error.")]
        NonSpecificError = unchecked((int)0xEFFF0001),

        /// <summary>
        /// The logon failed.
        /// </summary>
        [Description("The logon failed.")]
        LoginFailed = unchecked((int)0xEFFF0002),

        /// <summary>
        /// The connection failed.
        /// </summary>
        [Description("The connection failed.")]
        ConnectionFailed = unchecked((int)0xEFFF0003),

        /// <summary>
        /// The initiator node already exists.
        /// </summary>
        [Description("The initiator node already exists.")]
        InitiatorNodeAlreadyExists = unchecked((int)0xEFFF0004),

        /// <summary>
        /// The initiator node does not exist.
        /// </summary>
        [Description("The initiator node does not exist.")]
        InitiatorNodeNotFound = unchecked((int)0xEFFF0005),

        /// <summary>
        /// The target moved temporarily.
        /// </summary>
        [Description("The target moved temporarily.")]
        TargetMovedTemporarily = unchecked((int)0xEFFF0006),

        /// <summary>
        /// The target moved permanently.
        /// </summary>
        [Description("The target moved permanently.")]
        TargetMovedPermanently = unchecked((int)0xEFFF0007),

        /// <summary>
        /// Initiator error.
        /// </summary>
        [Description("Initiator error.")]
        InitiatorError = unchecked((int)0xEFFF0008),

        /// <summary>
        /// Authentication failure.
        /// </summary>
        [Description("Authentication failure.")]
        AuthenticationFailure = unchecked((int)0xEFFF0009),

        /// <summary>
        /// Authorization failure.
        /// </summary>
        [Description("Authorization failure.")]
        AuthorizationFailure = unchecked((int)0xEFFF000A),

        /// <summary>
        /// Target not found.
        /// </summary>
        [Description("Target not found.")]
        NotFound = unchecked((int)0xEFFF000B),

        /// <summary>
        /// The target is removed.
        /// </summary>
        [Description("The target is removed.")]
        TargetRemoved = unchecked((int)0xEFFF000C),

        /// <summary>
        /// Unsupported version.
        /// </summary>
        [Description("Unsupported version.")]
        UnsupportedVersion = unchecked((int)0xEFFF000D),

        /// <summary>
        /// Too many connections.
        /// </summary>
        [Description("Too many connections.")]
        TooManyConnections = unchecked((int)0xEFFF000E),

        /// <summary>
        /// Missing parameter.
        /// </summary>
        [Description("Missing parameter.")]
        MissingParameter = unchecked((int)0xEFFF000F),

        /// <summary>
        /// Cannot include connection in the session.
        /// </summary>
        [Description("Cannot include connection in the session.")]
        CantIncludeInSession = unchecked((int)0xEFFF0010),

        /// <summary>
        /// The session type is not supported.
        /// </summary>
        [Description("The session type is not supported.")]
        SessionTypeNotSupported = unchecked((int)0xEFFF0011),

        /// <summary>
        /// Target error.
        /// </summary>
        [Description("Target error.")]
        TargetError = unchecked((int)0xEFFF0012),

        /// <summary>
        /// Service is unavailable.
        /// </summary>
        [Description("Service is unavailable.")]
        ServiceUnavailable = unchecked((int)0xEFFF0013),

        /// <summary>
        /// Out of resources.
        /// </summary>
        [Description("Out of resources.")]
        OutOfResources = unchecked((int)0xEFFF0014),

        /// <summary>
        /// Connections already exist on the initiator node.
        /// </summary>
        [Description("Connections already exist on the initiator node.")]
        ConnectionAlreadyExists = unchecked((int)0xEFFF0015),

        /// <summary>
        /// The session already exists.
        /// </summary>
        [Description("The session already exists.")]
        SessionAlreadyExists = unchecked((int)0xEFFF0016),

        /// <summary>
        /// The initiator instance does not exist.
        /// </summary>
        [Description("The initiator instance does not exist.")]
        InitiatorInstanceNotFound = unchecked((int)0xEFFF0017),

        /// <summary>
        /// The target already exists.
        /// </summary>
        [Description("The target already exists.")]
        TargetAlreadyExists = unchecked((int)0xEFFF0018),

        /// <summary>
        /// The iSCSI driver implementation did not complete an operation correctly.
        /// </summary>
        [Description("The iSCSI driver implementation did not complete an operation correctly.")]
        DriverBug = unchecked((int)0xEFFF0019),

        /// <summary>
        /// An invalid key text was encountered.
        /// </summary>
        [Description("An invalid key text was encountered.")]
        InvalidTextKey = unchecked((int)0xEFFF001A),

        /// <summary>
        /// An invalid endTargets response text was encountered.
        /// </summary>
        [Description("An invalid endTargets response text was encountered.")]
        InvalidSendtargetsText = unchecked((int)0xEFFF001B),

        /// <summary>
        /// Invalid session identifier (ID).
        /// </summary>
        [Description("Invalid session identifier (ID).")]
        InvalidSessionId = unchecked((int)0xEFFF001C),

        /// <summary>
        /// The SCSI request failed.
        /// </summary>
        [Description("The SCSI request failed.")]
        ScsiRequestFailed = unchecked((int)0xEFFF001D),

        /// <summary>
        /// Exceeded maximum sessions for this initiator.
        /// </summary>
        [Description("Exceeded maximum sessions for this initiator.")]
        TooManySessions = unchecked((int)0xEFFF001E),

        /// <summary>
        /// The session is busy because a request is already in progress.
        /// </summary>
        [Description("The session is busy because a request is already in progress.")]
        SessionBusy = unchecked((int)0xEFFF001F),

        /// <summary>
        /// The target mapping is not available.
        /// </summary>
        [Description("The target mapping is not available.")]
        TargetMappingUnavailable = unchecked((int)0xEFFF0020),

        /// <summary>
        /// The target address type is not supported.
        /// </summary>
        [Description("The target address type is not supported.")]
        AddressTypeNotSupported = unchecked((int)0xEFFF0021),

        /// <summary>
        /// The logon failed.
        /// </summary>
        [Description("The logon failed.")]
        LogonFailed = unchecked((int)0xEFFF0022),

        /// <summary>
        /// The TCP send failed.
        /// </summary>
        [Description("The TCP send failed.")]
        SendFailed = unchecked((int)0xEFFF0023),

        /// <summary>
        /// TCP transport error.
        /// </summary>
        [Description("TCP transport error.")]
        TransportError = unchecked((int)0xEFFF0024),

        /// <summary>
        /// iSCSI version mismatch.
        /// </summary>
        [Description("iSCSI version mismatch.")]
        VersionMismatch = unchecked((int)0xEFFF0025),

        /// <summary>
        /// The Target Mapping Address that is passed is out of range for the adapter configuration.
        /// </summary>
        [Description("The Target Mapping Address that is passed is out of range for the adapter configuration.")]
        TargetMappingOutOfRange = unchecked((int)0xEFFF0026),

        /// <summary>
        /// The preshared key for the target or internet key exchange (IKE) identification payload is not available.
        /// </summary>
        [Description("The preshared key for the target or internet key exchange (IKE) identification payload is not available.")]
        TargetPresharedkeyUnavailable = unchecked((int)0xEFFF0027),

        /// <summary>
        /// The authentication information for the target is not available.
        /// </summary>
        [Description("The authentication information for the target is not available.")]
        TargetAuthinfoUnavailable = unchecked((int)0xEFFF0028),

        /// <summary>
        /// The target name is not found or is marked as hidden from logon.
        /// </summary>
        [Description("The target name is not found or is marked as hidden from logon.")]
        TargetNotFound = unchecked((int)0xEFFF0029),

        /// <summary>
        /// One or more parameters that are specified in the LoginToTarget_IN structure are invalid.
        /// </summary>
        [Description("One or more parameters that are specified in the LoginToTarget_IN structure are invalid.")]
        LoginUserInfoBad = unchecked((int)0xEFFF002A),

        /// <summary>
        /// The given target mapping already exists.
        /// </summary>
        [Description("The given target mapping already exists.")]
        TargetMappingExists = unchecked((int)0xEFFF002B),

        /// <summary>
        /// The HBA security information cache is full.
        /// </summary>
        [Description("The HBA security information cache is full.")]
        HbaSecurityCacheFull = unchecked((int)0xEFFF002C),

        /// <summary>
        /// The port number that is passed is not valid for the initiator.
        /// </summary>
        [Description("The port number that is passed is not valid for the initiator.")]
        InvalidPortNumber = unchecked((int)0xEFFF002D),

        /// <summary>
        /// The operation was not successful for all initiators.
        /// </summary>
        [Description("The operation was not successful for all initiators.")]
        OperationNotAllSuccess = unchecked((int)0xEFFF002E),

        /// <summary>
        /// The adapter does not have a security information cache.
        /// </summary>
        [Description("The adapter does not have a security information cache.")]
        HbaSecurityCacheNotSupported = unchecked((int)0xEFFF002F),

        /// <summary>
        /// The IKE ID payload type that is specified is not supported.
        /// </summary>
        [Description("The IKE ID payload type that is specified is not supported.")]
        IkeIdPayloadTypeNotSupported = unchecked((int)0xEFFF0030),

        /// <summary>
        /// The IKE ID payload size that is specified is not correct.
        /// </summary>
        [Description("The IKE ID payload size that is specified is not correct.")]
        IkeIdPayloadIncorrectSize = unchecked((int)0xEFFF0031),

        /// <summary>
        /// The target portal structure already exists.
        /// </summary>
        [Description("The target portal structure already exists.")]
        TargetPortalAlreadyExists = unchecked((int)0xEFFF0032),

        /// <summary>
        /// The target address structure already exists.
        /// </summary>
        [Description("The target address structure already exists.")]
        TargetAddressAlreadyExists = unchecked((int)0xEFFF0033),

        /// <summary>
        /// There is no IKE authentication information available.
        /// </summary>
        [Description("There is no IKE authentication information available.")]
        NoAuthInfoAvailable = unchecked((int)0xEFFF0034),

        /// <summary>
        /// No tunnel mode outer address is specified.
        /// </summary>
        [Description("No tunnel mode outer address is specified.")]
        NoTunnelOuterModeAddress = unchecked((int)0xEFFF0035),

        /// <summary>
        /// The authentication or tunnel address cache is corrupted.
        /// </summary>
        [Description("The authentication or tunnel address cache is corrupted.")]
        CacheCorrupted = unchecked((int)0xEFFF0036),

        /// <summary>
        /// The request or operation is not supported.
        /// </summary>
        [Description("The request or operation is not supported.")]
        RequestNotSupported = unchecked((int)0xEFFF0037),

        /// <summary>
        /// The target does not have enough resources to process the given request.
        /// </summary>
        [Description("The target does not have enough resources to process the given request.")]
        TargetOutOfResorces = unchecked((int)0xEFFF0038),

        /// <summary>
        /// The initiator service did not respond to the request that the driver sent.
        /// </summary>
        [Description("The initiator service did not respond to the request that the driver sent.")]
        ServiceDidNotRespond = unchecked((int)0xEFFF0039),

        /// <summary>
        /// The iSNS server was not found or is unavailable.
        /// </summary>
        [Description("The iSNS server was not found or is unavailable.")]
        IsnsServerNotFound = unchecked((int)0xEFFF003A),

        /// <summary>
        /// The operation was successful but requires a driver reload or restart to become effective.
        /// </summary>
        [Description("The operation was successful but requires a driver reload or restart to become effective.")]
        OperationRequiresReboot = unchecked((int)0xAFFF003B),

        /// <summary>
        /// There is no target portal available to complete the logon.
        /// </summary>
        [Description("There is no target portal available to complete the logon.")]
        NoPortalSpecified = unchecked((int)0xEFFF003C),

        /// <summary>
        /// The last connection for a session cannot be removed.
        /// </summary>
        [Description("The last connection for a session cannot be removed.")]
        CantRemoveLastConnection = unchecked((int)0xEFFF003D),

        /// <summary>
        /// The iSCSI initiator service has not been started.
        /// </summary>
        [Description("The iSCSI initiator service has not been started.")]
        ServiceNotRunning = unchecked((int)0xEFFF003E),

        /// <summary>
        /// The target has already been logged on through an iSCSI session.
        /// </summary>
        [Description("The target has already been logged on through an iSCSI session.")]
        TargetAlreadyLoggedIn = unchecked((int)0xEFFF003F),

        /// <summary>
        /// The session cannot be logged off because a device on that session is currently being used.
        /// </summary>
        [Description("The session cannot be logged off because a device on that session is currently being used.")]
        DeviceBusyOnSession = unchecked((int)0xEFFF0040),

        /// <summary>
        /// Failed to save persistent logon information.
        /// </summary>
        [Description("Failed to save persistent logon information.")]
        CouldNotSavePersistentLoginData = unchecked((int)0xEFFF0041),

        /// <summary>
        /// Failed to remove persistent logon information.
        /// </summary>
        [Description("Failed to remove persistent logon information.")]
        CouldNotRemovePersistentLoginData = unchecked((int)0xEFFF0042),

        /// <summary>
        /// The specified initiator name was not found.
        /// </summary>
        [Description("The specified initiator name was not found.")]
        PortalNotFound = unchecked((int)0xEFFF0043),

        /// <summary>
        /// The specified portal was not found.
        /// </summary>
        [Description("The specified portal was not found.")]
        InitiatorNotFound = unchecked((int)0xEFFF0044),

        /// <summary>
        /// The specified discovery mechanism was not found.
        /// </summary>
        [Description("The specified discovery mechanism was not found.")]
        DiscoveryMechanismNotFound = unchecked((int)0xEFFF0045),

        /// <summary>
        /// iSCSI does not support the IPsec protocol for this version of the operating system.
        /// </summary>
        [Description("iSCSI does not support the IPsec protocol for this version of the operating system.")]
        IpsecNotSupportedOnOs = unchecked((int)0xEFFF0046),

        /// <summary>
        /// The discovery service timed out waiting for all persistent logons to complete.
        /// </summary>
        [Description("The discovery service timed out waiting for all persistent logons to complete.")]
        PersistentLoginTimeout = unchecked((int)0xEFFF0047),

        /// <summary>
        /// The specified CHAP secret is less than 96 bits and cannot be used for authentication negotiations over non-IPsec connections.
        /// </summary>
        [Description("The specified CHAP secret is less than 96 bits and cannot be used for authentication negotiations over non-IPsec connections.")]
        ShortChapSecret = unchecked((int)0xEFFF0048),

        /// <summary>
        /// The evaluation period for the iSCSI discovery service has expired.
        /// </summary>
        [Description("The evaluation period for the iSCSI discovery service has expired.")]
        EvaluationPeroidExpired = unchecked((int)0xEFFF0049),

        /// <summary>
        /// The CHAP secret does not conform to the specification of the Challenge Handshake Authentication Protocol (CHAP) that the Network Working Group of the Internet Engineering Task Force (IETF) publishes.
        /// </summary>
        [Description("The CHAP secret does not conform to the specification of the Challenge Handshake Authentication Protocol (CHAP) that the Network Working Group of the Internet Engineering Task Force (IETF) publishes.")]
        InvalidChapSecret = unchecked((int)0xEFFF004A),

        /// <summary>
        /// The target CHAP secret is invalid.
        /// </summary>
        [Description("The target CHAP secret is invalid.")]
        InvalidTargetChapSecret = unchecked((int)0xEFFF004B),

        /// <summary>
        /// The initiator CHAP secret is invalid.
        /// </summary>
        [Description("The initiator CHAP secret is invalid.")]
        InvalidInitiatorChapSecret = unchecked((int)0xEFFF004C),

        /// <summary>
        /// The CHAP user name is invalid.
        /// </summary>
        [Description("The CHAP user name is invalid.")]
        InvalidChapUserName = unchecked((int)0xEFFF004D),

        /// <summary>
        /// The logon authentication type is invalid.
        /// </summary>
        [Description("The logon authentication type is invalid.")]
        InvalidLogonAuthType = unchecked((int)0xEFFF004E),

        /// <summary>
        /// The target mapping information is invalid.
        /// </summary>
        [Description("The target mapping information is invalid.")]
        InvalidTargetMapping = unchecked((int)0xEFFF004F),

        /// <summary>
        /// The 64-bit iSCSI target identifier in the target mapping is invalid.
        /// </summary>
        [Description("The 64-bit iSCSI target identifier in the target mapping is invalid.")]
        InvalidTargetId = unchecked((int)0xEFFF0050),

        /// <summary>
        /// The iSCSI name that is specified contains invalid characters or is too long.
        /// </summary>
        [Description("The iSCSI name that is specified contains invalid characters or is too long.")]
        InvalidIscsiName = unchecked((int)0xEFFF0051),

        /// <summary>
        /// The iSNS version number that the iSNS server returned is not compatible with this version of the iSNS client.
        /// </summary>
        [Description("The iSNS version number that the iSNS server returned is not compatible with this version of the iSNS client.")]
        IncompatibleIsnsVersion = unchecked((int)0xEFFF0052),

        /// <summary>
        /// The initiator failed to configure IPSec for the given connection.
        /// </summary>
        [Description("The initiator failed to configure IPSec for the given connection.")]
        FailedToConfigureIpsec = unchecked((int)0xEFFF0053),

        /// <summary>
        /// The buffer given for processing is too small.
        /// </summary>
        [Description("The buffer given for processing is too small.")]
        BufferTooSmall = unchecked((int)0xEFFF0054),

        /// <summary>
        /// The given load balance policy is invalid.
        /// </summary>
        [Description("The given load balance policy is invalid.")]
        InvalidLoadBalancePolicy = unchecked((int)0xEFFF0055),

        /// <summary>
        /// One or more parameters specified are invalid.
        /// </summary>
        [Description("One or more parameters specified are invalid.")]
        InvalidParameter = unchecked((int)0xEFFF0056),

        /// <summary>
        /// Duplicate path IDs were specified while attempting to set the load balance policy across redundant paths.
        /// </summary>
        [Description("Duplicate path IDs were specified while attempting to set the load balance policy across redundant paths.")]
        DuplicatePathSpecified = unchecked((int)0xEFFF0057),

        /// <summary>
        /// Number of paths specified in setting the load balance policy does not match the number of paths available from the target.
        /// </summary>
        [Description("Number of paths specified in setting the load balance policy does not match the number of paths available from the target.")]
        PathCountMismatch = unchecked((int)0xEFFF0058),

        /// <summary>
        /// Path ID specified in setting the load balance policy is invalid.
        /// </summary>
        [Description("Path ID specified in setting the load balance policy is invalid.")]
        InvalidPathId = unchecked((int)0xEFFF0059),

        /// <summary>
        /// More than one primary path is specified when only one primary path is expected.
        /// </summary>
        [Description("More than one primary path is specified when only one primary path is expected.")]
        MultiplePrimaryPathsSpecified = unchecked((int)0xEFFF005A),

        /// <summary>
        /// No primary path specified when at least one is expected.
        /// </summary>
        [Description("No primary path specified when at least one is expected.")]
        NoPrimaryPathSpecified = unchecked((int)0xEFFF005B),

        /// <summary>
        /// Device is already a persistently bound device.
        /// </summary>
        [Description("Device is already a persistently bound device.")]
        DeviceAlreadyPersistentlyBound = unchecked((int)0xEFFF005C),

        /// <summary>
        /// Device was not found.
        /// </summary>
        [Description("Device was not found.")]
        DeviceNotFound = unchecked((int)0xEFFF005D),

        /// <summary>
        /// The device specified does not originate from an iSCSI disk or a persistent iSCSI login.
        /// </summary>
        [Description("The device specified does not originate from an iSCSI disk or a persistent iSCSI login.")]
        DeviceNotIscsiOrPersistent = unchecked((int)0xEFFF005E),

        /// <summary>
        /// The DNS name specified was not resolved.
        /// </summary>
        [Description("The DNS name specified was not resolved.")]
        DnsNameUnresolved = unchecked((int)0xEFFF005F),

        /// <summary>
        /// There is no connection available in the iSCSI session to process the request.
        /// </summary>
        [Description("There is no connection available in the iSCSI session to process the request.")]
        NoConnectionAvailable = unchecked((int)0xEFFF0060),

        /// <summary>
        /// The given Load Balance policy is not supported.
        /// </summary>
        [Description("The given Load Balance policy is not supported.")]
        LbPolicyNotSupported = unchecked((int)0xEFFF0061),

        /// <summary>
        /// A remove connection request is already in progress for this session.
        /// </summary>
        [Description("A remove connection request is already in progress for this session.")]
        RemoveConnectionInProgress = unchecked((int)0xEFFF0062),

        /// <summary>
        /// Given connection was not found in the session.
        /// </summary>
        [Description("Given connection was not found in the session.")]
        InvalidConnectionId = unchecked((int)0xEFFF0063),

        /// <summary>
        /// The leading connection in the session cannot be removed.
        /// </summary>
        [Description("The leading connection in the session cannot be removed.")]
        CannotRemoveLeadingConnection = unchecked((int)0xEFFF0064),

        /// <summary>
        /// The operation cannot be performed because it does not conform with the group policy assigned to this computer.
        /// </summary>
        [Description("The operation cannot be performed because it does not conform with the group policy assigned to this computer.")]
        RestrictedByGroupPolicy = unchecked((int)0xEFFF0065),

        /// <summary>
        /// The operation cannot be performed because the Internet Storage Name Server (iSNS) firewall exception has not been enabled.
        /// </summary>
        [Description("The operation cannot be performed because the Internet Storage Name Server (iSNS) firewall exception has not been enabled.")]
        IsnsFirewallBlocked = unchecked((int)0xEFFF0066)
    }
}
