namespace Obrotro.Portica.Base
{
    /// <summary>
    /// The topic attribute defines what action should be applied on
    /// a certain modal dialog result.
    /// </summary>
    public enum ModalDialogTopic
    {
        /// <summary>
        /// Undefined topic.
        /// </summary>
        Undefined,

        /// <summary>
        /// A cancel reason encryption policy.
        /// </summary>
        CancelReasonEncryptionPolicy,

        /// <summary>
        /// A cancel reason ICA license.
        /// </summary>
        CancelReasonNoIcaLicenseAvailable,

        /// <summary>
        /// A cancel reason RDP license.
        /// </summary>
        CancelReasonNoRdpLicenseAvailable,

        /// <summary>
        /// A cancel reason not brokered user.
        /// </summary>
        CancelReasonNotBrokeredUser,

        /// <summary>
        /// A cancel reason not part of direct access group.
        /// </summary>
        CancelReasonNotPartOfDirectAccessGroup,

        /// <summary>
        /// A cancel reason generic error.
        /// </summary>
        CancelReasonGenericError,

        /// <summary>
        /// Idle timer warning dialog
        /// </summary>
        IdleTimerWarning,

        /// <summary>
        /// Connection timer warning dialog
        /// </summary>
        ConnectionTimerWarning,

        /// <summary>
        /// A cancel reason policy error on VDA
        /// </summary>
        CancelReasonPolicyError,

        // The names the service's state machine uses for these topics.
        FailureToCheckOutLicense = CancelReasonNoIcaLicenseAvailable,
        BrokeredUserNotLoggedOnUser = CancelReasonNotBrokeredUser,
        UserNotPartOfDirectAccessUsersGroup = CancelReasonNotPartOfDirectAccessGroup,
        GenericRdpDisconnect = CancelReasonGenericError,
        RsopCalculationFailed = CancelReasonPolicyError,
        MDR_INACTIVITY_WARNING = IdleTimerWarning,
        MDR_CONNECTION_TIMEOUT_WARNING = ConnectionTimerWarning
    }
}
