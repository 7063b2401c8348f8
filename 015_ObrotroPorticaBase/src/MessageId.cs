namespace Obrotro.Portica.Base
{
    /// <summary>
    /// Names of the session message types, as used by the session messages and their facades.
    /// </summary>
    public static class MessageId
    {
        /// <summary>
        /// Each name aliases a Message constant. Because these are const, their values are copied
        /// into callers at compile time, so a change in Message reaches a caller only when it is
        /// rebuilt.
        /// </summary>
        public const int LOCKWORKSTATION_REQ = Message.MessageTypeLockWorkstationReq;
        public const int LOCKWORKSTATION_RSP = Message.MessageTypeLockWorkstationRsp;
        public const int SESSIONCHANGENOTIFICATION_REQ = Message.MessageTypeSessionChangeNotificationReq;
        public const int SESSIONCHANGENOTIFICATION_RSP = Message.MessageTypeSessionChangeNotificationRsp;
        public const int USERTOKENHANDLE_REQ = Message.MessageTypeUserTokenHandleReq;
        public const int USERTOKENHANDLE_RSP = Message.MessageTypeUserTokenHandleRsp;
        public const int NOTIFYPRINTERSERVICE_REQ = Message.MessageTypeNotifyPrinterServiceReq;
        public const int NOTIFYPRINTERSERVICE_RSP = Message.MessageTypeNotifyPrinterServiceRsp;
        public const int DISPLAYMODALDIALOG_REQ = Message.MessageTypeDisplayModalDialogReq;
        public const int DISPLAYMODALDIALOG_RSP = Message.MessageTypeDisplayModalDialogRsp;
        public const int NOTIFYSESSIONDISCONNECT_REQ = Message.MessageTypeNotifySessionDisconnectReq;
        public const int NOTIFYSESSIONDISCONNECT_RSP = Message.MessageTypeNotifySessionDisconnectRsp;
        /// <summary>
        /// START_PICA_USER_AGENT, START_SHELL and STOP_SHELL have no request/response pair.
        /// </summary>
        public const int START_PICA_USER_AGENT = Message.MessageTypeStartPicaUserAgent;
        public const int INITIATESYSTEMSHUTDOWN_REQ = Message.MessageTypeInitiateSystemShutdownReq;
        public const int INITIATESYSTEMSHUTDOWN_RSP = Message.MessageTypeInitiateSystemShutdownRsp;
        public const int LOGOFFSESSION_REQ = Message.MessageTypeLogoffSessionReq;
        /// <summary>
        /// The name differs from the Message constant it aliases.
        /// </summary>
        public const int DIGITIZER_INPUT_NTF = Message.MessageTypeEnableDisableDigitizerInput;
        public const int DISMISSSCREENSAVER_REQ = Message.MessageTypeDismissScreenSaverReq;
        public const int WINLOGONNOTIFICATION_REQ = Message.MessageTypeWinlogonNotificationReq;
        public const int WINLOGONNOTIFICATION_RSP = Message.MessageTypeWinlogonNotificationRsp;
        /// <summary>
        /// TAKEOVERCONTROL aliases the Rpca-prefixed constants.
        /// </summary>
        public const int TAKEOVERCONTROL_REQ = Message.MessageTypeRpcaTakeoverControlReq;
        public const int TAKEOVERCONTROL_RSP = Message.MessageTypeRpcaTakeoverControlRsp;
        public const int FUSCHOICEDIALOGNOTIFICATION_REQ = Message.MessageTypeFusChoiceDialogNotificationReq;
        public const int FUSCHOICEDIALOGNOTIFICATION_RSP = Message.MessageTypeFusChoiceDialogNotificationRsp;
        public const int START_SHELL = Message.MessageTypeStartShell;
        public const int STOP_SHELL = Message.MessageTypeStopShell;

        /// <summary>
        /// These names repeat some values above; for example, SessionChangeNotificationReq equals
        /// SESSIONCHANGENOTIFICATION_REQ. WtsDisconnectSessionRsp, GetLastInputInfoRsp,
        /// SSOnAADNonceAsyncRsp and EuemData exist only here.
        /// </summary>
        public const int SessionChangeNotificationReq = Message.MessageTypeSessionChangeNotificationReq;
        public const int LockWorkstationRsp = Message.MessageTypeLockWorkstationRsp;
        public const int UserTokenHandleRsp = Message.MessageTypeUserTokenHandleRsp;
        public const int NotifyPrinterServiceRsp = Message.MessageTypeNotifyPrinterServiceRsp;
        public const int DisplayModalDialogRsp = Message.MessageTypeDisplayModalDialogRsp;
        public const int NotifySessionDisconnectRsp = Message.MessageTypeNotifySessionDisconnectRsp;
        public const int InitiateSystemShutdownRsp = Message.MessageTypeInitiateSystemShutdownRsp;
        public const int WtsDisconnectSessionRsp = Message.MessageTypeWtsDisconnectSessionRsp;
        public const int GetLastInputInfoRsp = Message.MessageTypeGetLastInputInfoRsp;
        public const int SSOnAADNonceAsyncRsp = Message.MessageTypeSSOnAADNonceAsyncRsp;
        public const int WinlogonNotificationReq = Message.MessageTypeWinlogonNotificationReq;
        public const int RpcaTakeoverControlRsp = Message.MessageTypeRpcaTakeoverControlRsp;
        public const int EuemData = Message.MessageTypeEuemData;
        public const int FusChoiceDialogNotificationReq = Message.MessageTypeFusChoiceDialogNotificationReq;
    }
}
