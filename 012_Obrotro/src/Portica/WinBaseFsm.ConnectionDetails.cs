/*
 * Builds the connection-details records for the three kinds of session this state machine handles,
 * and carries the credential, reauthentication and session-agent messaging steps that go with
 * them. ICA console sessions read client data from the shared locked IcaSession, remote sessions
 * query the Windows Terminal Services API for the current SessionId, and local console sessions
 * use fixed empty values. Launch references and tickets pass through the native CredentialSecurity
 * library, which also decrypts passwords into _clientCredentials. The ACR booleans are filled by
 * InitializeAcrDecisionBooleans, read by RetrieveAcrDecisionBooleans and cleared by
 * CleanupAcrDecisionBooleans. Modal-dialog and disconnect requests go to the session agent only
 * when it is registered for this SessionId.
 */
using System;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Obrotro.Diagnostics;
using Obrotro.Portica.Base;
using Obrotro.Portica.ICA;
using Obrotro.Portica.Interop;
using Obrotro.StackControlCallback;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
   /// <summary>
   /// Base for the ICA connection FSM and the RDP connection FSM
   /// </summary>
   internal abstract partial class WinBaseFsm : FsmActiveFsm, IDisposable
   {
      /// <summary>
      /// Hashes a string with the algorithm version held by the broker facade. Returns the native
      /// hash bytes, or an empty array when the native call fails or yields nothing. Callers get an
      /// empty array, not an exception, for every native failure; only a null argument throws.
      /// </summary>
      public static byte[] CalculateCredentialSecurityHash(string stringToHash)
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

         // A null input is rejected before any native memory is touched, so the finally block
         // below has nothing to release in that case.
         if (null == stringToHash)
         {
            throw new System.ArgumentNullException("stringToHash");
         }

         // Starting from IntPtr.Zero lets the finally block tell whether the native call handed
         // back a buffer that must be freed, even if it failed partway.
         IntPtr hashBuffer = IntPtr.Zero;
         int hashBufferSize = 0;

         byte[] hash;

         try
         {
            // call into CredentialSecurity library to obtain hash
            ft.Log(FunctionTraceLevel.Info,
               "Calling CredentialSecurity.CredSec_HashTicket with algorithm version: {0}",
               Singleton<BrokerAgentFacade>.Instance.StackCredSecAlg);

            // Three outcomes count as failure: a false return, a null buffer, or a zero size. Any
            // one of them yields an empty hash.
            if (!CredentialSecurity.CredSec_HashTicket((int)Singleton<BrokerAgentFacade>.Instance.StackCredSecAlg, stringToHash, out hashBuffer,
                                                       out hashBufferSize) ||
                hashBuffer == IntPtr.Zero || hashBufferSize == 0)
            {
               // something went wrong, empty hash byte array

               ft.Log(FunctionTraceLevel.Error, "CredentialSecurity.CredSec_HashTicket failed for stringToHash of length: {0}", stringToHash.Length);
               // An empty array rather than null is used, so the later BitConverter logging and
               // the consumers of LaunchRefHash and TicketHash always see an array.
               hash = new byte[0];
            }
            else
            {
               // all is fine, copy the hash from the memory to the byte array

               ft.Log("CredentialSecurity.CredSec_HashTicket succeeded for stringToHash of length: {0}", stringToHash.Length);

               // The managed array is sized from the byte count the native call reported, and
               // Marshal.Copy copies exactly that many bytes, so a 32-byte result gives a
               // 32-element array.
               hash = new byte[hashBufferSize];
               Marshal.Copy(hashBuffer, hash, 0, hashBufferSize);
            }
         }
         finally
         {
            // free the memory in all cases

            if (hashBuffer != IntPtr.Zero)
            {
               // The buffer is released together with the size the native call reported, and this
               // runs on the failure path as well whenever a non-null pointer came back.
               CredentialSecurity.CredSec_FreeMemory(hashBuffer, hashBufferSize);
            }
         }

         ft.Exit();

         return hash;
      }

      /// <summary>
      /// Returns the connection details for a XenApp/XenDesktop session - works for ICA connections only
      /// </summary>
      /// <returns>Connection details for ICA console connections</returns>
      protected ConnectionDetails2 BuildRemoteConsoleConnectionDetails()
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

         // Builds the record for an ICA console connection. Client fields come from the shared
         // IcaSession, and the launch reference and ticket are stored only as hashes.
         ConnectionDetails2 details = new ConnectionDetails2();
         string launchRef = "";

         details.SessionKeys = new string[1];
         // SessionKeys always holds exactly one entry here, the string form of this FSM's
         // SessionKey. The logging below relies on this when it indexes element 0.
         details.SessionKeys[0] = this.SessionKey.ToString();
         details.UserSid = _userSid;
         // The CAS transaction ID is set to empty by each of the three builders in this class.
         details.CasTransactionID = string.Empty;

         // Every IcaSession read happens under one lock, so the client fields come from a single
         // consistent snapshot. The launch reference is copied out so that hashing it, a native
         // call, runs after the lock has been released.
         using (LockedItem<IcaSession> icaSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
         {
            // BrowserName is not the raw InitialProgram string; it is whatever ParsePublishedName
            // extracts from it.
            details.BrowserName = ParsePublishedName(icaSession.Item.ClientConfig.InitialProgram);
            details.ClientAddress = icaSession.Item.ClientConfig.ClientSockAddress.IPAddress.ToString();

            // IPv6 maps to the IPv6 type. Every other family, IPv4 included, is labelled IPv4.
            switch (icaSession.Item.ClientConfig.ClientSockAddress.AddressFamily)
            {
               case AddressFamily.InterNetwork:
               {
                  details.ClientAddressType = IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV4;
                  break;
               }

               case AddressFamily.InterNetworkV6:
               {
                  details.ClientAddressType = IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV6;
                  break;
               }

               default:
               {
                  details.ClientAddressType = IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV4;
                  break;
               }
            }

            // The serial number is cast to int. In the default unchecked context, a value above
            // int.MaxValue such as 3000000000 becomes -1294967296.
            details.ClientHardwareID = (int)icaSession.Item.ClientConfig.SerialNumber;
            details.ClientName = icaSession.Item.ClientConfig.ClientName;
            launchRef = icaSession.Item.ClientConfig.LaunchRef;
         }

         details.Protocol = PROTOCOL_TYPE.PROTOCOL_TYPE_ICA;

         // The TicketType and Ticket properties are read once into locals so the log line and the
         // hashing below work from the same values.
         string ticketType = TicketType;
         string ticket = Ticket;

         // The launch reference and ticket type are logged as text. The ticket itself is logged
         // only as present or absent.
         ft.Log(FunctionTraceLevel.Info, "Retrieved LaunchRef: {0} TicketType: {1} Ticket: {2}",
                (launchRef != null ? launchRef : "is null"),
                (ticketType != null ? ticketType : "is null"),
                (ticket != null ? "is set" : "is null"));

         byte[] launchRefBytes = null;

         // A null launch reference produces an empty hash array instead of a native call.
         if (launchRef != null)
         {
            ft.Log(FunctionTraceLevel.Verbose, "Calling CalculateCredentialSecurityHash for launchRef");
            launchRefBytes = CalculateCredentialSecurityHash(launchRef);
         }
         else
         {
            launchRefBytes = new byte[0];
         }

         details.LaunchRefHash = launchRefBytes;

         byte[] ticketBytes = null;

         // When a ticket is present its hash is stored; otherwise TicketHash is an empty array, so
         // the field is never null on return.
         if (Ticket != null)
         {
            ft.Log(FunctionTraceLevel.Verbose, "Calling CalculateCredentialSecurityHash for ticket");
            ticketBytes = CalculateCredentialSecurityHash(ticket);
         }
         else
         {
            ticketBytes = new byte[0];
         }

         details.TicketHash = ticketBytes;

         // The dump below logs every field of the finished record. Hashes appear as dash-separated
         // hex, and an empty hash prints as an empty string.
         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.SessionKeys: {0}", (details.SessionKeys != null ? details.SessionKeys[0].ToString() : "is null"));
         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.UserSid: {0}", details.UserSid);
         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.BrowserName: {0}", details.BrowserName);
         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.ClientAddess: {0}", details.ClientAddress);
         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.ClientAddressType: {0}", details.ClientAddressType);
         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.ClientHardwareID: {0}", details.ClientHardwareID);
         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.ClientName: {0}", details.ClientName);
         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.Protocol: {0}", details.Protocol);
         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.LaunchRefHash: {0}",
                (details.LaunchRefHash != null ? BitConverter.ToString(details.LaunchRefHash) : "is null"));
         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.TicketHash: {0}",
                (details.TicketHash != null ? BitConverter.ToString(details.TicketHash) : "is null"));

         ft.Exit();

         return details;
      }

      /// <summary>
      /// Returns the connection details for a XenApp/XenDesktop session - works for Terminal Server connections only
      /// </summary>
      /// <returns>Connection details for Terminal Server connections</returns>
      protected ConnectionDetails2 BuildRemoteSessionConnectionDetails()
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

         // Builds the record for a remote Terminal Server session from WTS queries on this FSM's
         // SessionId. The result is tagged as RDP, and BrowserName is always empty.
         ConnectionDetails2 details = new ConnectionDetails2();

         details.SessionKeys = new string[1];
         details.SessionKeys[0] = this.SessionKey.ToString();
         details.UserSid = _userSid;
         details.BrowserName = string.Empty;
         details.CasTransactionID = string.Empty;

         // get matching WTS_CLIENT_ADDRESS structure
         Wtsapi32.WTS_CLIENT_ADDRESS wtsClientAddress;

         // The session id is cast to uint for the WTS call. If the query fails, ClientAddress is
         // set to empty, and ClientAddressType stays at whatever value a new ConnectionDetails2
         // starts with.
         if (Wtsapi32.WTSQuerySessionClientAddress(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint)SessionId, out wtsClientAddress))
         {
            details.ClientAddress = wtsClientAddress.ToString();

            // The WTS structure stores the family as an int, so the AddressFamily enum values are
            // cast to compare. Anything that is not IPv6 is labelled IPv4.
            switch (wtsClientAddress.AddressFamily)
            {
               case (int)AddressFamily.InterNetwork:
               {
                  details.ClientAddressType = IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV4;
                  break;
               }

               case (int)AddressFamily.InterNetworkV6:
               {
                  details.ClientAddressType = IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV6;
                  break;
               }

               default:
               {
                  details.ClientAddressType = IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV4;
                  break;
               }
            }
         }
         else
         {
            ft.Log(FunctionTraceLevel.Error, "Wtsapi32.WTSQuerySessionClientAddress failed => use empty ClientAddress string");
            details.ClientAddress = string.Empty;
         }

         // get client name
         string sessionClientName = string.Empty;

         // A failed client-name query leaves ClientName empty rather than null.
         if (Wtsapi32.WTSQuerySessionClientName(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, (uint)SessionId, out sessionClientName))
         {
            details.ClientName = sessionClientName;
         }
         else
         {
            ft.Log(FunctionTraceLevel.Error, "Wtsapi32.WTSQuerySessionClientName failed => use empty ClientAddress string");
            details.ClientName = string.Empty;
         }

         // get hardware id from client name and ip address (its no hard HardwareID anyway)
         uint hardwareId = GenerateRemoteSessionClientHardwareID(details.ClientName, details.ClientAddress);

         // The uint ID is cast to int, so values above int.MaxValue become negative in the default
         // unchecked context, for example 4294967295 becomes -1.
         details.ClientHardwareID = (int)hardwareId;
         details.Protocol = PROTOCOL_TYPE.PROTOCOL_TYPE_RDP;

         // No launch reference is read for remote sessions. With launchRef null, the branch below
         // always stores an empty LaunchRefHash.
         string launchRef = null;
         string ticketType = TicketType;
         string ticket = Ticket;

         ft.Log(FunctionTraceLevel.Info, "Retrieved LaunchRef: {0} TicketType: {1} Ticket: {2}",
                (launchRef != null ? launchRef : "is null"),
                (ticketType != null ? ticketType : "is null"),
                (ticket != null ? "is set" : "is null"));

         byte[] launchRefBytes = null;

         if (launchRef != null)
         {
            ft.Log(FunctionTraceLevel.Verbose, "Calling CalculateCredentialSecurityHash for launchRef");
            launchRefBytes = CalculateCredentialSecurityHash(launchRef);
         }
         else
         {
            launchRefBytes = new byte[0];
         }

         details.LaunchRefHash = launchRefBytes;

         byte[] ticketBytes = null;

         // Only the ticket is hashed for remote sessions, through the same helper and with the
         // same empty-array outcome when it is absent or hashing fails.
         if (Ticket != null)
         {
            ft.Log(FunctionTraceLevel.Verbose, "Calling CalculateCredentialSecurityHash for ticket");
            ticketBytes = CalculateCredentialSecurityHash(ticket);
         }
         else
         {
            ticketBytes = new byte[0];
         }

         details.TicketHash = ticketBytes;

         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.SessionKeys: {0}", (details.SessionKeys != null ? details.SessionKeys[0].ToString() : "is null"));
         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.UserSid: {0}", details.UserSid);
         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.BrowserName: {0}", details.BrowserName);
         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.ClientAddess: {0}", details.ClientAddress);
         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.ClientAddressType: {0}", details.ClientAddressType);
         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.ClientHardwareID: {0}", details.ClientHardwareID);
         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.ClientName: {0}", details.ClientName);
         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.Protocol: {0}", details.Protocol);
         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.LaunchRefHash: {0}",
                (details.LaunchRefHash != null ? BitConverter.ToString(details.LaunchRefHash) : "is null"));
         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.TicketHash: {0}",
                (details.TicketHash != null ? BitConverter.ToString(details.TicketHash) : "is null"));

         ft.Exit();

         return details;
      }

      /// <summary>
      /// Returns the connection details for a local console session - works for local console sessions like WinLogon, login screen, lock machine, switch user
      /// </summary>
      /// <returns>Connection details for local console sessions</returns>
      protected ConnectionDetails2 BuildConsoleConnectionDetails()
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

         // Builds the record for a local console session such as the logon or lock screen. Apart
         // from the session key and user SID, every field holds a fixed empty, zero or IPv4
         // default, and the protocol is CONSOLE.
         ConnectionDetails2 details = new ConnectionDetails2();

         details.SessionKeys = new string[1];
         details.SessionKeys[0] = this.SessionKey.ToString();
         details.UserSid = _userSid;
         details.BrowserName = string.Empty;
         details.ClientAddress = string.Empty;
         details.ClientAddressType = IP_ADDRESS_TYPE.IP_ADDRESS_TYPE_IPV4;
         details.ClientHardwareID = 0;
         details.ClientName = string.Empty;
         details.Protocol = PROTOCOL_TYPE.PROTOCOL_TYPE_CONSOLE;
         // The hash fields are empty arrays rather than null, matching what the other two builders
         // produce when no hash is available.
         details.LaunchRefHash = new byte[0];
         details.TicketHash = new byte[0];
         details.CasTransactionID = string.Empty;

         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.SessionKeys: {0}", (details.SessionKeys != null ? details.SessionKeys[0].ToString() : "is null"));
         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.UserSid: {0}", details.UserSid);
         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.BrowserName: {0}", details.BrowserName);
         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.ClientAddess: {0}", details.ClientAddress);
         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.ClientAddressType: {0}", details.ClientAddressType);
         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.ClientHardwareID: {0}", details.ClientHardwareID);
         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.ClientName: {0}", details.ClientName);
         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.Protocol: {0}", details.Protocol);
         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.LaunchRefHash: {0}",
                (details.LaunchRefHash != null ? BitConverter.ToString(details.LaunchRefHash) : "is null"));
         ft.Log(FunctionTraceLevel.Info, "ConnectionDetails.TicketHash: {0}",
                (details.TicketHash != null ? BitConverter.ToString(details.TicketHash) : "is null"));

         ft.Exit();

         return details;
      }

      /// <summary>
      /// Copies user name, domain and credential type from a validation result into
      /// _clientCredentials, then decrypts the password with the ticket and stores it. Without all
      /// three inputs it returns with the credentials untouched.
      /// </summary>
      protected void SetCredentialsFromValidationResult(ValidationResult4 validationResult, string ticket)
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

         // All three of user name, domain and encrypted password must be non-null. A partial
         // result changes nothing, so earlier credentials stay as they were.
         if (null == validationResult.UserName ||
             null == validationResult.Domain ||
             null == validationResult.EncryptedPassword)
         {
            ft.Log(FunctionTraceLevel.Warning,
                   "Incomplete or no credentials received from ValidateConnection => do nothing - Username: {0} Domain: {1} EncryptedPassword: {2}",
                   validationResult.UserName,
                   validationResult.Domain,
                   validationResult.EncryptedPassword != null ? BitConverter.ToString(validationResult.EncryptedPassword) : "is null");

            //
            // nothing to do here if no credentials have been supplied
            //

            return;
         }
         ft.Log(FunctionTraceLevel.Warning,
                "ValidationResult Username: {0} Domain: {1}", validationResult.UserName, validationResult.Domain);

         // Name, domain and type are assigned before decryption, so if decryption fails they are
         // updated while the stored password is not.
         _clientCredentials.UserName = validationResult.UserName;
         _clientCredentials.DomainName = validationResult.Domain;
         // [S]C4 - Muti credentials support
         _clientCredentials.CredentialsType = validationResult.CredentialsType;

         IntPtr passwordBuffer = IntPtr.Zero;

         try
         {
            // call into CredentialSecurity library to obtain plain password
            ft.Log(FunctionTraceLevel.Info,
               "Calling CredentialSecurity.CredSec_DecryptPassword with algorithm version: {0}",
               Singleton<BrokerAgentFacade>.Instance.StackCredSecAlg);

            // The ticket is passed to the decryption call together with the encrypted bytes and
            // their length. A false return or a null buffer both count as failure, and only the
            // error is logged.
            if (!CredentialSecurity.CredSec_DecryptPassword((int)Singleton<BrokerAgentFacade>.Instance.StackCredSecAlg,
               validationResult.EncryptedPassword,
               validationResult.EncryptedPassword.Length,
               ticket,
               out passwordBuffer) ||
                IntPtr.Zero == passwordBuffer)
            {
               ft.Log(FunctionTraceLevel.Error, "CredentialSecurity.CredSec_DecryptPassword failed");
            }
            else
            {
               ft.Log("CredentialSecurity.CredSec_DecryptPassword succeeded");

               // get length of null terminated password buffer

               int passwordBufferLength = 0;
               // The buffer is read as 16-bit units until a zero unit is found. The loop counts
               // characters, not bytes: for a three-character password it stops with byteOffset 6
               // and passwordBufferLength 3.
               int byteOffset = 0;

               while (Marshal.ReadInt16(passwordBuffer, byteOffset) != 0)
               {
                  byteOffset += 2;
                  passwordBufferLength++;
               }

               // The character count, excluding the terminator, is passed together with the raw
               // native pointer. The password is not copied into a managed string here.
               _clientCredentials.SetAndEncryptPassword(passwordBuffer, passwordBufferLength, _clientCredentials.CredentialsType);
            }
         }
         finally
         {
            if (passwordBuffer != IntPtr.Zero)
            {
               // The decrypted buffer is released in every case where the native call returned a
               // pointer, including after SetAndEncryptPassword throws.
               CredentialSecurity.CredSec_FreePassword(passwordBuffer);
            }
         }

         ft.Exit();
      }


      /// <summary>
      /// Initializes ACR boolean state variables from a given session
      /// </summary>
      protected void InitializeAcrDecisionBooleans()
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

         // Captures the ACR settings for this connection in fields so later decisions read one
         // fixed snapshot rather than querying Acr again.
         _bAcrEnabled = Acr.Enabled;

         // Whether this is an ACR connection is read from the shared IcaSession under its lock.
         using (LockedItem<IcaSession> icaSession = Singleton<LockedContainer<IcaSession>>.Instance.GetLockedItem())
         {
            _bAcrConnection = icaSession.Item.AcrConnection;
         }

         _bAcrRequiresReauthentication = Acr.RequiresReauthentication;
       
         // C4 - treats as the server states reauthentication is not required.
         // Can ne decided later by logon agent (system logon screen) once it checks the last reauthentication time
         if (_bAcrForceRequiresReauthentication && (!_bAcrRequiresReauthentication))
         {
            ft.Log(FunctionTraceLevel.Verbose, "Forcing ACR requires re-authentication");

            _bAcrRequiresReauthentication = true;
            _bAcrForceRequiresReauthentication = false;
         }
         
         ft.Log(FunctionTraceLevel.Verbose, "ACR enabled: {0} ACR connection: {1} ACR requires re-authentication: {2}",
                _bAcrEnabled, _bAcrConnection, _bAcrRequiresReauthentication);

         ft.Exit();
      }


      /// <summary>
      /// Gets current state of the ACR boolean state variables
      /// </summary>
      protected void RetrieveAcrDecisionBooleans(out bool bAcrEnabled, out bool bAcrConnection, out bool bAcrRequiresReauthentication)
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

         // Returns only what the last InitializeAcrDecisionBooleans or CleanupAcrDecisionBooleans
         // call left in the fields; nothing is re-read from Acr.
         bAcrEnabled = _bAcrEnabled;
         bAcrConnection = _bAcrConnection;
         bAcrRequiresReauthentication = _bAcrRequiresReauthentication;

         ft.Log(FunctionTraceLevel.Verbose, "ACR enabled: {0} ACR connection: {1} ACR requires re-authentication: {2}",
                bAcrEnabled, bAcrConnection, bAcrRequiresReauthentication);

         ft.Exit();
      }


      /// <summary>
      /// Resets ACR boolean state variables to their defaults
      /// </summary>
      protected void CleanupAcrDecisionBooleans()
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

         // All four flags, the force flag included, return to false, so a pending forced
         // reauthentication is dropped as well.
         _bAcrEnabled = false;
         _bAcrConnection = false;
         _bAcrRequiresReauthentication = false;
         _bAcrForceRequiresReauthentication = false;

         ft.Exit();
      }

      /// <summary>
      /// Sends request to interactive process to display a cancel reason modal dialog to the user
      /// </summary>
      /// <param name="modalDialogTopic">Specifies modal dialog type</param>
      /// <param name="timeout">Timeout in milliseconds for the dialog to be displayed</param>
      /// <param name="optionalText">Text to replace the default text in the modal dialog, may be empty</param>
      /// <param name="optionalCaption">Caption to replace the default text in the modal dialog, may be empty</param>
      protected void DisplayCancelReasonModalDialogToUser(ModalDialogTopic modalDialogTopic, int timeout, string optionalText = "", string optionalCaption = "")
      {
         // Shows a cancel-reason dialog through the session agent and blocks until the agent's
         // response arrives. Unlike DisplayMessageModalDialogToUser, it waits for the reply.
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

         ft.Log(FunctionTraceLevel.Info, "ModalDialogTopic: {0} Timeout: {1}", modalDialogTopic, timeout);

         // Nothing is sent when no session agent is registered for this SessionId; the method only
         // logs an error.
         if (Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(SessionId))
         {
            ModalDialogFlags modalDialogFlags =
               ModalDialogFlags.MB_ICONEXCLAMATION | ModalDialogFlags.MB_SYSTEMMODAL;

            // The SwitchDesktop dialog type is used here, while the timer-warning path below uses
            // CurrentDesktop.
            MsgDisplayModalDialogReq msgDisplayModalDialogReq =
               new MsgDisplayModalDialogReq(
                  ModalDialogType.SwitchDesktop,
                  modalDialogTopic,
                  modalDialogFlags,
                  timeout);

            // The override text is applied only when both text and caption are non-empty;
            // supplying just one keeps both defaults.
            if (!String.IsNullOrEmpty(optionalText) && !String.IsNullOrEmpty(optionalCaption))
            {
               msgDisplayModalDialogReq.OptionalText = optionalText;
               msgDisplayModalDialogReq.OptionalCaption = optionalCaption;
            }

            int linkedId = 0;

            try
            {
               // The send/receive context is entered before the request is sent, so it and its
               // LinkedId already exist when the response comes back.
               SendReceiveContext requestResponseContext =
                  Singleton<SendReceiveManager>.Instance.EnterSendReceiveContext(msgDisplayModalDialogReq);

               linkedId = requestResponseContext.LinkedId;

               ft.Log(FunctionTraceLevel.Info, "Sending MsgDisplayModalDialogReq with linkedId: {0}", linkedId);

               // The flag is raised just before sending and stays true through the whole wait,
               // which is what the DisplayingCancelReasonModalDialogToUser property reports to
               // other callers.
               _displayingCancelReasonModalDialogToUser = true;
               Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(
                     SessionId, msgDisplayModalDialogReq);

               ft.Log(FunctionTraceLevel.Info,
                      "Before waiting to receive MsgDisplayModalDialogRsp with linkedId: {0}", linkedId);

               // The wait is given -1 as its timeout; this method applies no timeout of its own
               // while the dialog is up.
               Singleton<SendReceiveManager>.Instance.WaitForSendReceiveContext(requestResponseContext, -1);

               ft.Log(FunctionTraceLevel.Info,
                      "After waiting to receive MsgDisplayModalDialogRsp with linkedId: {0}", linkedId);

               Singleton<SendReceiveManager>.Instance.LeaveSendReceiveContext(requestResponseContext);

               // The response is read from the context after leaving it. A wrong message type or a
               // wrong runtime type is logged as an error and not treated further.
               Message responseMessage = requestResponseContext.MessageToReceive;

               if (Message.MessageTypeDisplayModalDialogRsp == responseMessage.MessageType)
               {
                  MsgDisplayModalDialogRsp rsp = responseMessage as MsgDisplayModalDialogRsp;

                  if (null != rsp)
                  {
                     ft.Log(FunctionTraceLevel.Info,
                            "Succeeded to receive MsgDisplayModalDialogRsp with linkedId: {0}", linkedId);
                  }
                  else
                  {
                     ft.Log(FunctionTraceLevel.Error,
                            "Received message of message type: {0} within invalid runtime object of type: {1}",
                            responseMessage.MessageType, responseMessage.GetType());
                  }
               }
               else
               {
                  ft.Log(FunctionTraceLevel.Error, "Received unexpected message of message type: {0}",
                         responseMessage.MessageType);
               }
            }
            catch (Exception ex)
            {
               // Exceptions from the send or the wait are logged and swallowed, so callers do not
               // see failures of the dialog round trip.
               ft.Except(ex);
            }
            finally
            {
               // Clearing in finally ensures the flag drops back to false whether the exchange
               // succeeded, failed or threw.
               _displayingCancelReasonModalDialogToUser = false;
            }
         }
         else
         {
            ft.Log(FunctionTraceLevel.Error, "SessionAgent not registered for sessionId: {0}", SessionId);
         }

         ft.Exit();
      }

      /// <summary>
      /// Shows the connection-timer warning for the time left minus 3000, in the unit of the dialog
      /// timeout. For timeout 60000 and elapsed 50000 the dialog gets 7000.
      /// </summary>
      public virtual void InvokeDisplayConnectionTimerWarningMessageModalDialogToUser(UInt64 ElapsedTime, UInt64 ConnectionTimeoutValue)
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

         // C4 CXSVMP-1530 - don't allow the CTW to conflict with any other UI actions
         int modalDialogTimout = (int)(ConnectionTimeoutValue - ElapsedTime - 3000);

         ft.Log("DisplayConnectionTimerWarningModalDialogTimeout = {0}", modalDialogTimout);
         ft.Log("InvokeDisplayConnectionTimerWarningMessageModalDialogToUser");

         if (modalDialogTimout >= 0)
         {
            DisplayMessageModalDialogToUser(ModalDialogTopic.MDR_CONNECTION_TIMEOUT_WARNING, modalDialogTimout,
               _DlgTextConnectionTimerWarning, _DlgCaptionConnectionTimerWarning);
         }
      }

      /// <summary>
      /// Shows the idle-timer warning for the idle time left minus 3000. For an idle timeout of
      /// 30000 with 20000 since last input, the dialog gets 7000; results below zero show nothing.
      /// </summary>
      public void InvokeDisplayIdleTimerWarningMessageModalDialogToUser(UInt64 TimeSinceLastInput, UInt64 IdleTimeoutValue)
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

         // C4 CXSVMP-1530 - don't allow the ITW to conflict with any other UI actions
         int modalDialogTimout = (int)(IdleTimeoutValue - TimeSinceLastInput - 3000);

         ft.Log("DisplayIdleTimerWarningModalDialogTimeout = {0}", modalDialogTimout);
         ft.Log("InvokeDisplayIdleTimerWarningMessageModalDialogToUser");

         if (modalDialogTimout >= 0)
         {
            DisplayMessageModalDialogToUser(ModalDialogTopic.MDR_INACTIVITY_WARNING, modalDialogTimout,
               _DlgTextIdleTimerWarning, _DlgCaptionIdleTimerWarning);
         }
      }

      /// <summary>
      /// Sends request to interactive process to display a message modal dialog to the user
      /// </summary>
      /// <param name="modalDialogTopic">Specifies modal dialog type</param>
      /// <param name="timeout">Timeout in milliseconds for the dialog to be displayed</param>
      /// <param name="optionalText">Text to replace the default text in the modal dialog, may be empty</param>
      /// <param name="optionalCaption">Caption to replace the default text in the modal dialog, may be empty</param>
      protected void DisplayMessageModalDialogToUser(ModalDialogTopic modalDialogTopic, int timeout, string optionalText, string optionalCaption)
      {
         // Sends a CurrentDesktop message dialog to the session agent without waiting for any
         // response.
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

         ft.Log("DisplayMessageModalDialogToUser");

         if (Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(SessionId))
         {
            ModalDialogFlags modalDialogFlags =
               ModalDialogFlags.MB_ICONEXCLAMATION | ModalDialogFlags.MB_SYSTEMMODAL;

            MsgDisplayModalDialogReq msgDisplayModalDialogReq =
              new MsgDisplayModalDialogReq(
                 ModalDialogType.CurrentDesktop,
                 modalDialogTopic,
                 modalDialogFlags,
                 timeout);

            // As with the cancel-reason dialog, override text is used only when both text and
            // caption are non-empty.
            if (!String.IsNullOrEmpty(optionalText) && !String.IsNullOrEmpty(optionalCaption))
            {
               msgDisplayModalDialogReq.OptionalText = optionalText;
               msgDisplayModalDialogReq.OptionalCaption = optionalCaption;
            }

            try
            {
               // No reply is awaited, so this flag is true only while the send call runs and is
               // false again when the method returns.
               _displayingMessageModalDialogToUser = true;

               ft.Log("_displayingMessageModalDialogToUser = {0}", _displayingMessageModalDialogToUser);

               Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(
                     SessionId, msgDisplayModalDialogReq);

            }
            catch (Exception ex)
            {
               ft.Except(ex);
            }
            finally
            {
               _displayingMessageModalDialogToUser = false;
            }
         }
         else
         {
            ft.Log(FunctionTraceLevel.Error, "SessionAgent not registered for sessionId: {0}", SessionId);
         }

         ft.Log("_displayingMessageModalDialogToUser = {0}", _displayingMessageModalDialogToUser);

         ft.Exit();
      }

      /// <summary>
      /// Exposes the flag that DisplayCancelReasonModalDialogToUser holds true from just before its
      /// send until its response wait ends.
      /// </summary>
      public bool DisplayingCancelReasonModalDialogToUser 
      {
         get
         {
            return _displayingCancelReasonModalDialogToUser;
         }
      }

      /// <summary>
      /// Tells the session agent of a disconnect of the given session type and blocks until it
      /// responds. The request and response follow the same context pattern as the cancel-reason
      /// dialog.
      /// </summary>
      public void DirectNotifySessionAgentOfDisconnect(SessionType sessionType)
      {
         FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

         ft.Log(FunctionTraceLevel.Info, "SessionType: {0}", sessionType);

         if (Singleton<CommunicationChannelsFacade>.Instance.SessionAgentIsRegistered(SessionId))
         {
            MsgNotifySessionDisconnectReq msgNotifySessionDisconnectReq =
              new MsgNotifySessionDisconnectReq(sessionType, SessionId);

            int linkedId = 0;

            try
            {
               // The context is entered before the send so the response can be matched to it
               // through its LinkedId.
               SendReceiveContext requestResponseContext =
                  Singleton<SendReceiveManager>.Instance.EnterSendReceiveContext(msgNotifySessionDisconnectReq);

               linkedId = requestResponseContext.LinkedId;

               ft.Log(FunctionTraceLevel.Info, "Sending MsgNotifySessionDisconnectReq with linkedId: {0}",
                      linkedId);
               Singleton<CommunicationChannelsFacade>.Instance.SessionAgentSendMessage(
                  SessionId, msgNotifySessionDisconnectReq);
               ft.Log(FunctionTraceLevel.Info,
                      "Before waiting to receive MsgNotifySessionDisconnectRsp with linkedId: {0}",
                      linkedId);

               // As for the dialog, the wait is given -1 as its timeout, and this method adds no
               // limit of its own.
               Singleton<SendReceiveManager>.Instance.WaitForSendReceiveContext(requestResponseContext, -1);

               ft.Log(FunctionTraceLevel.Info,
                      "After waiting to receive MsgNotifySessionDisconnectRsp with linkedId: {0}", linkedId);

               Singleton<SendReceiveManager>.Instance.LeaveSendReceiveContext(requestResponseContext);

               Message responseMessage = requestResponseContext.MessageToReceive;

               // A response of the wrong type, or of the right type in an unexpected object, is
               // only logged. The method returns normally either way.
               if (Message.MessageTypeNotifySessionDisconnectRsp == responseMessage.MessageType)
               {
                  MsgNotifySessionDisconnectRsp rsp = responseMessage as MsgNotifySessionDisconnectRsp;

                  if (null != rsp)
                  {
                     ft.Log(FunctionTraceLevel.Info,
                            "Succeeded to receive MsgNotifySessionDisconnectRsp with linkedId: {0}", linkedId);
                  }
                  else
                  {
                     ft.Log(FunctionTraceLevel.Error,
                            "Received message of message type: {0} within invalid runtime object of type: {1}",
                            responseMessage.MessageType, responseMessage.GetType());
                  }
               }
               else
               {
                  ft.Log(FunctionTraceLevel.Error, "Received unexpected message of message type: {0}",
                         responseMessage.MessageType);
               }
            }
            catch (Exception ex)
            {
               // Any exception here is logged and swallowed. If it is thrown before the
               // LeaveSendReceiveContext call above, that call is skipped.
               ft.Except(ex);
            }
         }
         else
         {
            ft.Log(FunctionTraceLevel.Error, "SessionAgent not registered for sessionId: {0}", SessionId);
         }

         ft.Exit();
      }
   }
}
