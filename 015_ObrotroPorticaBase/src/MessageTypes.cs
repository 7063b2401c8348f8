namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Names of the message types, as PorticaService registers them.
    /// </summary>
    public static class MessageTypes
    {
        /// <summary>
        /// These are const copies of Message's values, so an assembly that uses them keeps the
        /// number it was built with until it is built again.
        /// </summary>
        public const int PICA_MSG_LOCK_WORKSTATION_RSP = Message.MessageTypeLockWorkstationRsp;
        public const int PICA_MSG_APP_PROTECTION_INFO = Message.MessageTypeAppProtectionData;
        public const int PICA_MSG_APP_PROTECTION_DISCONNECT = Message.MessageTypeAppProtectionDisconnectSession;
        public const int PICA_MSG_SESSION_CHANGE_NOTIFICATION_REQ = Message.MessageTypeSessionChangeNotificationReq;
        public const int PICA_MSG_USER_TOKEN_HANDLE_RSP = Message.MessageTypeUserTokenHandleRsp;
        public const int PICA_MSG_NOTIFY_PRINTER_SERVICE_RESPONSE = Message.MessageTypeNotifyPrinterServiceRsp;
        /// <summary>
        /// This name stands for Message's modal dialog response. The value comes from Message, not
        /// from the name.
        /// </summary>
        public const int PICA_MSG_DISPLAY_HSCARD_PIN_DIALOG_RESPONSE = Message.MessageTypeDisplayModalDialogRsp;
        public const int PICA_MSG_NOTIFY_SESSION_DISCONNECT_RESPONSE = Message.MessageTypeNotifySessionDisconnectRsp;
        public const int PICA_MSG_INITIATE_SYSTEM_SHUTDOWN_RSP = Message.MessageTypeInitiateSystemShutdownRsp;
        public const int PICA_MSG_WTS_DISCONNECT_SESSION_RSP = Message.MessageTypeWtsDisconnectSessionRsp;
        public const int PICA_MSG_GET_LAST_INPUT_INFO_RSP = Message.MessageTypeGetLastInputInfoRsp;
        /// <summary>
        /// This name stands for Message's nonce response for single sign-on.
        /// </summary>
        public const int PICA_MSG_NONCE_RESPONSE = Message.MessageTypeSSOnAADNonceAsyncRsp;
        /// <summary>
        /// This request name stands for Message's credentials message type.
        /// </summary>
        public const int PICA_MSG_VC_SEND_RCG_CREDENTIALS_REQ = Message.MessageTypeSSOnRcgCredentials;
        public const int PICA_MSG_WINLOGON_NOTIFICATION_REQ = Message.MessageTypeWinlogonNotificationReq;
        public const int PICA_MSG_RPCA_TAKEOVER_CONTROL_RSP = Message.MessageTypeRpcaTakeoverControlRsp;
        public const int PICA_MSG_VC_SEND_EUEM_DATA_REQ = Message.MessageTypeEuemData;
        public const int PICA_MSG_XD_VC_BROKERED_REMOTE_SESSION_REQ = Message.MessageTypeBrokeredRemoteSessionTicket;
        public const int PICA_MSG_DESKTOP_LAUNCH_ON_FU_CHOICE_REQ = Message.MessageTypeFusChoiceDialogNotificationReq;
        public const int PICA_MSG_DESKTOP_APP_LAUNCH_INFO_REQ = Message.MessageTypeAppLaunchInfoReq;
        public const int PICA_MSG_DESKTOP_NOTIFY_APP_EVENT_REQ = Message.MessageTypeNotifyAppEvent;
        public const int PICA_MSG_DESKTOP_ENUM_RS_APPS_REQ = Message.MessageTypeEnumRSAppsReq;
        public const int PICA_MSG_DESKTOP_GET_CM_DATA_REQ = Message.MessageTypeGetClientModuleDataReq;
        /// <summary>
        /// This stands for Message's value-size request, not for a value read of its own.
        /// </summary>
        public const int PICA_MSG_POLICY_GET_CONFIG_REQ = Message.MessageTypeConfigGetValueSizeReq;
        public const int PICA_MSG_POLICY_GET_VALUETYPE_REQ = Message.MessageTypeConfigGetValueTypeReq;
        public const int PICA_MSG_POLICY_GET_BOOL_REQ = Message.MessageTypeConfigGetBoolValueReq;
        public const int PICA_MSG_POLICY_GET_NUMBER_REQ = Message.MessageTypeConfigGetNumberValueReq;
        public const int PICA_MSG_POLICY_GET_STRING_REQ = Message.MessageTypeConfigGetStringValueReq;
        public const int PICA_MSG_POLICY_GET_MULTISTRING_REQ = Message.MessageTypeConfigGetMultiStringValueReq;
        public const int PICA_MSG_POLICY_GET_CHILDNAMES_REQ = Message.MessageTypeConfigGetChildNamesReq;
        public const int PICA_MSG_POLICY_GET_BINARY_REQ = Message.MessageTypeConfigGetBinaryValueReq;
        public const int PICA_MSG_POLICY_GET_STATE_REQ = Message.MessageTypeConfigGetPolicyStateReq;
        /// <summary>
        /// This stands for Message's request for a dynamic 64-bit number.
        /// </summary>
        public const int PICA_MSG_POLICY_GET_DYNAMIC_REQ = Message.MessageTypeConfigGetDynamicNumber64ValueReq;
    }
}
