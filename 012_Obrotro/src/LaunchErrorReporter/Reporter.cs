/*
 * Writes a launch progress or failure event through an event provider and supplies the fixed
 * strings that describe each launch step. The constants come in groups: step names each paired
 * with a _MSG sentence, component names, and result codes whose OK and FAILED forms begin with a
 * base code's text and carry their own _MSG sentence. ObrotroCvadLaunchEvent is the only method.
 * It checks the transaction id, fills in null values, and passes everything plus
 * LAUNCH_PRODUCTHEADER to the provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.LaunchErrorReporter
{
    public static class Reporter
    {
        /// <summary>
        /// ObrotroCvadLaunchEvent does not insert these phase words itself, so any of them reaches
        /// an event only as one of its string arguments.
        /// </summary>
        public const string LAUNCHEVT_START = "start";
        public const string LAUNCHEVT_END = "end";
        public const string LAUNCHEVT_ERROR = "error";
        /// <summary>
        /// Appended as the last argument of every event written by ObrotroCvadLaunchEvent, so all
        /// events from this code carry the same product header.
        /// </summary>
        public const string LAUNCH_PRODUCTHEADER = "Vda.Windows";

        #region Launch Event Codes

        //event codes for ICA transactions
        public const string LAUNCHEVT_RDVZ = "EstablishRendezvousConnection";
        /// <summary>
        /// Each step name is followed by a _MSG constant with the readable sentence for that step;
        /// keep the pair together when adding or renaming a step.
        /// </summary>
        public const string LAUNCHEVT_RDVZ_MSG = "An outbound Rendezvous transport connection is attempted";
        public const string LAUNCHEVT_ICA = "EstablishICA";
        public const string LAUNCHEVT_ICA_MSG = "VDA requests the ICA Stack to accept an incoming ICA connection and begin the ICA handshake";
        public const string LAUNCHEVT_PREPARE = "PrepareForConnection";
        public const string LAUNCHEVT_PREPARE_MSG = "VDA received a request to prepare for an incoming ICA connection";
        public const string LAUNCHEVT_PREPARE_RDVZ = "RendezvousConnection";
        public const string LAUNCHEVT_PREPARE_RDVZ_MSG = "VDA received a request to start an outbound Rendezvous connection";
        public const string LAUNCHEVT_VALIDATE = "ValidateConnection";
        public const string LAUNCHEVT_VALIDATE_MSG = "VDA requests Broker to validate an ICA connection request";
        public const string LAUNCHEVT_SESSION = "EstablishSession";
        public const string LAUNCHEVT_SESSION_MSG = "VDA is creating a new session for the incoming ICA connection or reconnecting to an existing session";
        public const string LAUNCHEVT_AADSSON = "AzureADSingleSignOn";
        public const string LAUNCHEVT_AADSSON_MSG = "Azure AD Single Sign On is used for this session";

        //event code for direct connection
        public const string LAUNCHEVT_HDXDIRECT = "HDX Direct Connected";
        #endregion
        /// <summary>
        /// Component names identify which part reported the event. The first three start with
        /// LAUNCHEVT_ and the last two with LAUNCHCOMP_, but all are plain strings of the same
        /// kind.
        /// </summary>
        public const string LAUNCHEVT_COMP_STACK = "VdaICAStack";
        public const string LAUNCHEVT_COMP_TS = "VdaSessionMgrTS";
        public const string LAUNCHEVT_COMP_WS = "VdaSessionMgrWS";
        public const string LAUNCHCOMP_SSONAADCPWS = "SSOnAADCPWS";
        public const string LAUNCHCOMP_HDXDIRECT = "HDXDirect";

        #region ICAStack Error Codes
        /// <summary>
        /// Base codes such as this one have no _MSG text. Their OK and FAILED variants repeat the
        /// base text with a suffix, so ICA_ESTABLISH becomes ICA_ESTABLISH_OK and
        /// ICA_ESTABLISH_FAILED. Each variant is a separate literal, so renaming a base code does
        /// not change its variants.
        /// </summary>
        public const string LAUNCHCODE_ICA_ESTABLISH = "ICA_ESTABLISH";

        public const string LAUNCHCODE_ICA_ESTABLISH_OK = "ICA_ESTABLISH_OK";
        public const string LAUNCHCODE_ICA_ESTABLISH_OK_MSG = "ICA Stack accepted the incoming ICA connection and completed the ICA handshake resulting in ICA traffic flowing";

        public const string LAUNCHCODE_ICA_ESTABLISH_ERR = "ICA_ESTABLISH_FAILED";
        public const string LAUNCHCODE_ICA_ESTABLISH_ERR_MSG = "ICA Stack failed to accept the incoming ICA connection and did not complete the ICA handshake";

        //error codes for VdaSessionMgr prepare for incoming ICA connection request failure
        public const string LAUNCHCODE_PREPARE = "PREPARE";

        public const string LAUNCHCODE_PREPARE_OK = "PREPARE_OK";
        public const string LAUNCHCODE_PREPARE_OK_MSG = "VDA processed a request to prepare for an incoming ICA connection or reconnection";

        public const string LAUNCHCODE_PREPARE_ERR = "PREPARE_FAILED";
        public const string LAUNCHCODE_PREPARE_ERR_MSG = "VDA failed to process the request to prepare for an incoming ICA connection or reconnection";

        /// <summary>
        /// These specific failures start with PREPARE but not with PREPARE_FAILED, so matching the
        /// general failure code by prefix would miss them.
        /// </summary>
        public const string LAUNCHCODE_PREPARE_ERR_REJECTED = "PREPARE_REJECTED";
        public const string LAUNCHCODE_PREPARE_ERR_REJECTED_MSG = "VDA rejected a request to prepare for an incoming ICA connection due to an invalid session key";

        public const string LAUNCHCODE_PREPARE_ERR_RECONREJECTED = "PREPARE_RECONNECT_REJECTED";
        public const string LAUNCHCODE_PREPARE_ERR_RECONREJECTED_MSG = "VDA rejected a request to prepare for an incoming ICA reconnection due to an invalid session key";

        public const string LAUNCHCODE_PREPARE_ERR_LISTENER = "PREPARE_LISTENING_FAILED";
        public const string LAUNCHCODE_PREPARE_ERR_LISTENER_MSG = "VDA rejected a request to prepare for an incoming ICA connection or reconnection due to failure to start the ICA listeners";

        //error codes for VdaICAStack start rendez connection failure
        public const string LAUNCHCODE_RDVZ_CONNREQ = "RENDEZVOUSCONNECTIONREQ";

        public const string LAUNCHCODE_RDVZ_CONNREQ_OK = "RENDEZVOUSCONNECTIONREQ_OK";
        public const string LAUNCHCODE_RDVZ_CONNREQ_OK_MSG = "VDA requested ICA Stack to start an outbound Rendezvous connection";

        public const string LAUNCHCODE_RDVZ_CONNREQ_ERR = "RENDEZVOUSCONNECTIONREQ_FAILED";
        public const string LAUNCHCODE_RDVZ_CONNREQ_ERR_MSG = "VDA failed to request the ICA Stack to start an outbound Rendezvous connection";

        /// <summary>
        /// Unlike the PREPARE codes, this specific failure does start with the general
        /// RENDEZVOUSCONNECTIONREQ_FAILED text.
        /// </summary>
        public const string LAUNCHCODE_RDVZ_CONNREQ_ERR_PROXYCONFIG = "RENDEZVOUSCONNECTIONREQ_FAILED_PROXYCONFIG";
        public const string LAUNCHCODE_RDVZ_CONNREQ_ERR_PROXYCONFIG_MSG = "VDA failed to request the ICA Stack to start an outbound Rendezvous connection due to a proxy configuration error";

        // error codes for broker validation failure
        public const string LAUNCHCODE_VALIDATE = "VALIDATE";

        public const string LAUNCHCODE_VALIDATE_OK = "VALIDATE_OK";
        public const string LAUNCHCODE_VALIDATE_OK_MSG = "Broker validated an incoming ICA connection request from the VDA";

        public const string LAUNCHCODE_VALIDATE_ERR = "VALIDATE_FAILED";
        public const string LAUNCHCODE_VALIDATE_ERR_MSG = "Broker failed to validate an incoming ICA connection request from the VDA";

        /// <summary>
        /// As with PREPARE, this specific failure starts with VALIDATE but not with
        /// VALIDATE_FAILED.
        /// </summary>
        public const string LAUNCHCODE_VALIDATE_ERR_TICKET = "VALIDATE_TICKETING_FAILED";
        public const string LAUNCHCODE_VALIDATE_ERR_TICKET_MSG = "Broker failed to validate an incoming ICA connection request from the VDA due to a ticketing issue";

        //error code for VdaSessionMgr EstablishSession for incoming ICA connectiona failure
        public const string LAUNCHCODE_SESSION = "ESTABLISH_SESSION";

        /// <summary>
        /// Success has two distinct codes, one for a new session and one for reconnecting to an
        /// existing session, while a single failure code covers both cases.
        /// </summary>
        public const string LAUNCHCODE_SESSION_NEW_OK = "ESTABLISH_SESSION_NEW_OK";
        public const string LAUNCHCODE_SESSION_NEW_OK_MSG = "VDA created and connected to a new session";

        public const string LAUNCHCODE_SESSION_RECON_OK = "ESTABLISH_SESSION_RECONNECT_OK";
        public const string LAUNCHCODE_SESSION_RECON_OK_MSG = "VDA connected to an existing session";

        public const string LAUNCHCODE_SESSION_ERR = "ESTABLISH_SESSION_FAILED";
        public const string LAUNCHCODE_SESSION_ERR_MSG = "VDA failed to create a new session for the incoming ICA connection or reconnect to an existing session";

        public const string LAUNCHCODE_AADSSON = "AZURE_AD_SSON";
        public const string LAUNCHCODE_AADSSON_OK = "AZURE_AD_SSON_OK";
        public const string LAUNCHCODE_AADSSON_OK_MSG = "Azure AD Single Sign On successfully logged on the user";
        public const string LAUNCHCODE_AADSSON_FAILED = "AZURE_AD_SSON_FAILED";
        public const string LAUNCHCODE_AADSSON_FAILED_MSG = "Azure AD Single Sign On failed to logon the user";
        /// <summary>
        /// The timeout, interrupt and error variants all start with AZURE_AD_SSON_FAILED, the
        /// general failure code.
        /// </summary>
        public const string LAUNCHCODE_AADSSON_ERR_TIMEOUT = "AZURE_AD_SSON_FAILED_TIMEOUT";
        public const string LAUNCHCODE_AADSSON_ERR_TIMEOUT_MSG = "Azure AD Single Sign On failed due to a timeout";
        public const string LAUNCHCODE_AADSSON_ERR_INTERRUPT = "AZURE_AD_SSON_FAILED_INTERRUPT";
        public const string LAUNCHCODE_AADSSON_ERR_INTERRUPT_MSG = "Azure AD Single Sign On failed due to an interruption";
        public const string LAUNCHCODE_AADSSON_ERR = "AZURE_AD_SSON_FAILED_ERR";
        public const string LAUNCHCODE_AADSSON_ERR_MSG = "Azure AD Single Sign On failed due to an error";
        #endregion

        #region HDX Direct Error Codes
        /// <summary>
        /// The HDX Direct codes are full sentences rather than upper-case identifiers and have no
        /// _MSG partner, so the text itself is the message.
        /// </summary>
        public const string LAUNCHCODE_HDXDIRECT_EXTERNAL = "VDA connected to external HDX Direct session";
        public const string LAUNCHCODE_HDXDIRECT_INTERNAL = "VDA connected to internal HDX Direct session";
        #endregion

        /// <summary>
        /// Returns false without writing anything when transaction_id is null or empty. Otherwise
        /// it returns whatever the provider's write call returns.
        /// </summary>
        public static bool ObrotroCvadLaunchEvent(string transaction_id, string launchNo, string detail, string markerId, string markerDesc, string module)
        {
            if (string.IsNullOrEmpty(transaction_id))
            {
                return false;
            }
            // Each null argument is replaced by the literal text "NULL", so the provider always
            // receives a string; empty strings pass through unchanged. For example, launchNo null
            // and detail "" are written as "NULL" and "".
            if (launchNo == null) { launchNo = "NULL"; }
            if (detail == null) { detail = "NULL"; }
            if (markerId == null) { markerId = "NULL"; }
            if (module == null) { module = "NULL"; }
            if (markerDesc == null) { markerDesc = "NULL"; }
            // Arguments keep the order of this method's parameters, with LAUNCH_PRODUCTHEADER
            // added last.
            return GALRETIA_LAUNCH_ERROR_REPORTER_PROVIDER.EventWriteObrotroCvadLaunchEvent(transaction_id, launchNo, detail, markerId, markerDesc, module, LAUNCH_PRODUCTHEADER);
        }
    }
}
