/*
 * Answers requests about seamless applications that arrive over a communication channel. The code
 * asks the broker agent facade for launch details or a list of reverse seamless apps. It copies
 * the result into a response message, replacing null strings with empty ones, tags it with the
 * request's LinkedId and writes it back on the same connection. Launch details go out only when
 * the active console session's user appears in the app's allowed SID list, either directly or
 * through a group SID that is not deny-only, read from the console user's token. Otherwise an
 * all-empty record is sent. App launch and kill events are forwarded to the broker under the
 * session's key. Broker and send failures are logged through FunctionTrace and not rethrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;

using Obrotro.Portica.Base;
using Obrotro.Portica.Interop;
using Obrotro.StackControlCallback;
using Obrotro.Utils.Diagnostics;

using Advapi32 = Obrotro.Utils.Advapi32.Advapi32;

namespace Obrotro.Portica
{
    internal static class SeamlessAppManager
    {
        /// <summary>
        /// The requester gets a response even when the broker lookup throws or the user is not
        /// allowed; in those cases it carries empty strings and zero flags. No response goes out
        /// only if building or writing the message throws.
        /// </summary>
        public static void ProcessMessageAppLaunchInfoReq(CommunicationChannelServerConn connection,
                                                                 MsgAppLaunchInfoReq msgAppLaunchInfoReq)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            string browserName = msgAppLaunchInfoReq.BrowserName;
            // LinkedId is copied unchanged into the response so the requester can pair it with
            // this request.
            int    linkedId    = msgAppLaunchInfoReq.LinkedId;

            ft.Log("Received MsgAppLaunchInfoReq with browserName: {0} linkedId: {1}",
                browserName, linkedId);

            // Fill in all fields of 'appInfo' because an automatic marshaler used in C/C++ world
            // would complain otherwise.
            AppLaunchInfo2 appInfo      = new AppLaunchInfo2();
            // These defaults are what gets sent when launchInfo is not accepted below;
            // AllowedUsers is never copied into the response.
            appInfo.DisplayName         = "";
            appInfo.CommandLineExecutable   = ""; 
            appInfo.CommandLineArguments    = ""; 
            appInfo.WorkingDirectory        = ""; 
            appInfo.CpuPriorityLevel        = ""; 
            appInfo.AudioRequired           = 0;
            appInfo.WaitForPrinterCreation  = 0; 
            appInfo.Encryption              = 0; 
            appInfo.AllowedUsers            = null;

            try
            {
                AppLaunchInfo2 launchInfo = Singleton<BrokerAgentFacade>.Instance.BrokerAgentGetAppLaunchInfo2(browserName);
                // A null or empty AllowedUsers list counts as allowed; a non-empty list needs a
                // SID match, and any failure in that check yields false.
                if (IsCurrentUserInAllowedSidList(launchInfo.AllowedUsers))
                {
                    // The whole record is replaced at once, so a rejected or failed lookup never
                    // leaves a partly filled appInfo.
                    appInfo = launchInfo;
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }
            
            // Here we expect that appInfo contains valid pointers to data or NULL.
            // If we get an address that contains illegal values, CLI would crash without any error.
            // So, this is just an additional layer of defence.
            try
            {
                MsgAppLaunchInfoRsp.AppDetails appDetails   = new MsgAppLaunchInfoRsp.AppDetails();
                // Null and empty strings both become string.Empty. ConfiguredFTAs is always empty
                // in this response, whatever the broker returned.
                appDetails.DisplayName                      = string.IsNullOrEmpty(appInfo.DisplayName)            ? string.Empty : appInfo.DisplayName; 
                appDetails.ConfiguredFTAs                   = string.Empty; 
                appDetails.CommandLineExecutable            = string.IsNullOrEmpty(appInfo.CommandLineExecutable)  ? string.Empty : appInfo.CommandLineExecutable; 
                appDetails.CommandLineArguments             = string.IsNullOrEmpty(appInfo.CommandLineArguments)   ? string.Empty : appInfo.CommandLineArguments; 
                appDetails.WorkingDirectory                 = string.IsNullOrEmpty(appInfo.WorkingDirectory)       ? string.Empty : appInfo.WorkingDirectory; 
                appDetails.CpuPriorityLevel                 = string.IsNullOrEmpty(appInfo.CpuPriorityLevel)       ? string.Empty : appInfo.CpuPriorityLevel;
                appDetails.AudioRequired                    = appInfo.AudioRequired;
                appDetails.WaitForPrinterCreation           = appInfo.WaitForPrinterCreation;
                appDetails.Encryption                       = appInfo.Encryption;

                MsgAppLaunchInfoRsp msgAppLaunchInfoRsp = new MsgAppLaunchInfoRsp(appDetails);
                msgAppLaunchInfoRsp.LinkedId= linkedId;
                ft.Log("Sending MsgAppLaunchInfoRsp with linkedId: {0}", linkedId);

                connection.WriteMessage(msgAppLaunchInfoRsp);
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }
        }

        /// <summary>
        /// The session state is looked up by SessionId. An unknown session is only logged, and no
        /// broker call is made.
        /// </summary>
        public static void ProcessMessageNotifyAppEvent(MsgNotifyAppEvent msgNotifyAppEvent)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            WinBaseFsm winFsm = Singleton<SessionManager>.Instance.RetrieveWinFsm(msgNotifyAppEvent.SessionId);

            if (winFsm != null)
            {
                // Notify Broker about start of an application
                AppEvent appEvt;
                Guid    sessionKey = winFsm.SessionKey;

                // Only AppLaunch and AppKilled reach the broker, each mapped to its AppEvent
                // value. Any other type is logged and dropped.
                switch (msgNotifyAppEvent.NotificationType)
                {
                case AppEventNotificationType.AppLaunch:
                    appEvt = AppEvent.AppEvent_AppLaunch;
                    // Each broker call has its own try, so a failed notification is logged and the
                    // handler still reaches ft.Exit.
                    try
                    {
                        Singleton<BrokerAgentFacade>.Instance.BrokerAgentNotifyAppEvent(sessionKey, appEvt, msgNotifyAppEvent.BrowserName);
                    }
                    catch (Exception ex)
                    {
                        ft.Except(ex);
                    }
                    break;

                case AppEventNotificationType.AppKilled:
                    appEvt = AppEvent.AppEvent_AppKilled;
                    try
                    {
                        Singleton<BrokerAgentFacade>.Instance.BrokerAgentNotifyAppEvent(sessionKey, appEvt, msgNotifyAppEvent.BrowserName);
                    }
                    catch (Exception ex)
                    {
                        ft.Except(ex);
                    }
                    break;

                default:
                    ft.Log(FunctionTraceLevel.PROD,
                        "Received unexpected AppEventNotificationType: {0}", msgNotifyAppEvent.NotificationType);
                    break;
                }
            }
            else
            {
                ft.Log(FunctionTraceLevel.PROD,
                    "Received MsgNotifyAppEvent with invalid SessionId: {0}", msgNotifyAppEvent.SessionId);
            }

            ft.Exit();
        }

        public static void ProcessMessageEnumRSAppsReq(CommunicationChannelServerConn connection,
                                                                 MsgEnumRSAppsReq msgEnumRSAppsReq)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            string sessionKey = msgEnumRSAppsReq.SessionKey;
            int    linkedId   = msgEnumRSAppsReq.LinkedId;
            
            RSApp[] rsApps   = null;

            ft.Log("Received MsgEnumRSAppsReq with SessionKey: {0} linkedId: {1}",
                sessionKey, linkedId);

            try
            {
                // The request carries the session key as a string; a string that is not a valid
                // Guid throws inside this try, and rsApps stays null.
                rsApps = Singleton<BrokerAgentFacade>.Instance.BrokerAgentEnumerateReverseSeamlessApps(new Guid(sessionKey));
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }
            
            try
            {
                // When the broker call above failed, rsApps is still null. Reading Length then
                // throws, the catch at the end logs it, and no response is written.
                int appCount = rsApps.Length;
                ft.Log("Received {0} rs apps from brokeragent", appCount);
                MsgEnumRSAppsRsp.RSAppInfo[] targetApps = new MsgEnumRSAppsRsp.RSAppInfo[appCount];
                for (int index = 0; index < appCount; index++)
                {
                    // Every string field gets the same rule: null or empty becomes string.Empty,
                    // while the log line records the raw broker value.
                    string  temp; 
                    temp = rsApps[index].DisplayName; 
                    targetApps[index].DisplayName = string.IsNullOrEmpty(temp) ? string.Empty : temp; 
                    ft.Log("DisplayName {0} ", temp);
                    temp = rsApps[index].BrowserName; 
                    targetApps[index].BrowserName = string.IsNullOrEmpty(temp) ? string.Empty : temp; 
                    ft.Log("BrowserName {0} ", temp);
                    temp = rsApps[index].Description; 
                    targetApps[index].Description = string.IsNullOrEmpty(temp) ? string.Empty : temp; 
                    ft.Log("Description {0} ", temp);
                    temp = rsApps[index].CommandLineExecutable; 
                    targetApps[index].CommandLineExecutable = string.IsNullOrEmpty(temp) ? string.Empty : temp; 
                    ft.Log("CommandLineExecutable {0} ", temp);
                    temp = rsApps[index].CommandLineArguments; 
                    targetApps[index].CommandLineArguments = string.IsNullOrEmpty(temp) ? string.Empty : temp; 
                    ft.Log("CommandLineArguments {0} ", temp);
                    temp = rsApps[index].WorkingDirectory; 
                    targetApps[index].WorkingDirectory = string.IsNullOrEmpty(temp) ? string.Empty : temp;
                    ft.Log("WorkingDirectory {0} ", temp);
                    temp = rsApps[index].StartMenuFolder; 
                    targetApps[index].StartMenuFolder = string.IsNullOrEmpty(temp) ? string.Empty : temp;
                    ft.Log("StartMenuFolder {0} ", temp);
                    // The three flag fields are cast to int for the message.
                    targetApps[index].AddToStartMenu = (int) rsApps[index].AddtoStartMenu;
                    ft.Log("AddToStartMenu {0} ", targetApps[index].AddToStartMenu);
                    targetApps[index].AddToClientDesktop = (int) rsApps[index].AddToClientDesktop;
                    ft.Log("AddToClientDesktop {0} ", targetApps[index].AddToClientDesktop);
                    targetApps[index].UserArbitraryParameters = (int) rsApps[index].UseArbitraryParameters;
                    ft.Log("UserArbitraryParameters {0} ", targetApps[index].UserArbitraryParameters);
                    // A null icon is reported as length 0. Icon assigns the same array reference,
                    // so null stays null.
                    if (rsApps[index].Icon != null)
                    {
                        targetApps[index].IconLength                = rsApps[index].Icon.Length;
                    }
                    else
                    {
                        targetApps[index].IconLength                = 0;
                    }
                    ft.Log("IconLength {0} ", targetApps[index].IconLength);
                    targetApps[index].Icon = rsApps[index].Icon;

                    // The FTA array is allocated only when the broker supplied extensions.
                    // Otherwise FTAsLength is 0, the loop below does not run, and FTAs keeps its
                    // default value.
                    if (rsApps[index].ConfiguredFTAs != null)
                    {
                        targetApps[index].FTAsLength               = rsApps[index].ConfiguredFTAs.Length;
                        targetApps[index].FTAs                     = new MsgEnumRSAppsRsp.Fta[targetApps[index].FTAsLength];
                    }
                    else
                    {
                        targetApps[index].FTAsLength               = 0;
                    }
                    ft.Log("FTAsLength {0} ", targetApps[index].FTAsLength);
                    // Only Extension carries data; the other FTA fields are always empty. For
                    // example, ConfiguredFTAs {".txt", null} gives FTAsLength 2 with extensions
                    // ".txt" and "".
                    for (int ind = 0; ind < targetApps[index].FTAsLength; ind++)
                    {
                        temp = rsApps[index].ConfiguredFTAs[ind];
                        targetApps[index].FTAs[ind].Extension = string.IsNullOrEmpty(temp) ? string.Empty : temp;
                        ft.Log("Extension[{0}]={1} ", ind, temp);
                        targetApps[index].FTAs[ind].Description = string.Empty;
                        targetApps[index].FTAs[ind].Handler = string.Empty;
                        targetApps[index].FTAs[ind].MimeType = string.Empty;
                        targetApps[index].FTAs[ind].OpenArguments = string.Empty;
                    }
                }

                // The count is passed alongside the array and always equals targetApps.Length
                // here.
                MsgEnumRSAppsRsp msgEnumRSAppsRsp = new MsgEnumRSAppsRsp(targetApps, appCount);
                msgEnumRSAppsRsp.LinkedId = linkedId;
                ft.Log("Sending MsgEnumRSAppsRsp with linkedId: {0}", linkedId);

                connection.WriteMessage(msgEnumRSAppsRsp);
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }
        }

        /// <summary>
        /// Checks whether the current user is in allowedSids. If the list is null or empty, return true.
        /// </summary>
        /// <param name="allowedSids"></param>
        /// <returns></returns>
        private static bool IsCurrentUserInAllowedSidList(string[] allowedSids)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool isAllowed = false;

            string userName = "";
            string domainName = "";

            // No list means no restriction, so the session lookup is skipped entirely.
            if ((allowedSids == null) || (allowedSids.Length == 0))
            {
                isAllowed = true;
            }
            else
            {
                // The user checked is whoever is logged on to the active console session, not the
                // identity running this code.
                int sessionId = Wtsapi32.WTSGetActiveConsoleSessionId();
                Wtsapi32.WTSQuerySessionUsername(
                        Wtsapi32.WTS_CURRENT_SERVER_HANDLE,
                        (uint)sessionId,
                        out userName);
                Wtsapi32.WTSQuerySessionDomain(
                        Wtsapi32.WTS_CURRENT_SERVER_HANDLE,
                        (uint)sessionId,
                        out domainName);
                // The WTS results are not checked. If either name comes back null or empty,
                // IsUserInAllowedSidList returns false.
                isAllowed = IsUserInAllowedSidList(domainName, userName, allowedSids);
            }

            ft.Log(FunctionTraceLevel.DEV3,
                "UserName={0}, DomainName={1}, isAllowed={2}",
                userName,
                domainName,
                isAllowed);
            ft.Exit();

            return isAllowed;
        }

        /// <summary>
        /// Checks whether the specified user, or a group the console user belongs to, is in allowedSids.
        /// If the domain, the user or the list is null or empty, return false.
        /// </summary>
        /// <param name="domainName"></param>
        /// <param name="userName"></param>
        /// <param name="allowedSids"></param>
        /// <returns></returns>
        public static bool IsUserInAllowedSidList(string domainName, string userName, string[] allowedSids)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool isAllowed = false;

            // A missing domain, user or list denies access; this is the opposite of the empty-list
            // rule in IsCurrentUserInAllowedSidList.
            if (String.IsNullOrEmpty(domainName) ||
                String.IsNullOrEmpty(userName)   ||
                ((allowedSids == null) || (allowedSids.Length == 0))
                )
            {
                ft.Log("UserName={0}, DomainName={1}, isAllowed={2}",
                       userName,
                       domainName,
                       isAllowed);
                ft.Exit();

                return isAllowed;
            }

            try
            {
                string strSID = string.Empty;
                // Translate throws if the account cannot be mapped to a SID. The catch below then
                // leaves isAllowed false.
                NTAccount ntAcct = new NTAccount(domainName, userName);
                SecurityIdentifier sidObj = (SecurityIdentifier)ntAcct.Translate(typeof(SecurityIdentifier));
                strSID = sidObj.ToString();
                ft.Log("UserSid={0}", strSID);

                // Compare user's SID with the SIDs of the allowed users
                foreach (string sid in allowedSids)
                {
                    ft.Log("Checking AllowedSid={0}", sid);
                    // This is an exact, case-sensitive match against the SID's standard string
                    // form, so list entries must use that same form.
                    if (strSID.Equals(sid))
                    {
                        ft.Log("Found a match!");
                        isAllowed = true;
                        break;
                    }
                }

                // Check groups membership only if user hasn't been found in the list
                if (!isAllowed)
                {
                    // Group SIDs come from the console session's user token, not from the
                    // domainName and userName passed in.
                    WinBaseFsm winFsm = Singleton<SessionManager>.Instance.RetrieveConsoleWinFsm();
                    if (winFsm != null)
                    {
                        // The using block disposes the WindowsIdentity when the group scan ends,
                        // including on an exception.
                        using (WindowsIdentity wi = new WindowsIdentity(winFsm.UserTokenHandle))
                        {
                            IList<SecurityIdentifier> groups = GetGroupSidsForUser(wi);
                            foreach (SecurityIdentifier groupSID in groups)
                            {
                                ft.Log("Checking group: Sid={0}", groupSID);
                                foreach (string sid in allowedSids)
                                {
                                    if (sid.Equals(groupSID.ToString()))
                                    {
                                        ft.Log("Found a match!");
                                        isAllowed = true;
                                        break;
                                    }
                                }

                                // This breaks the outer group loop once the inner loop has found a
                                // match.
                                if (isAllowed)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ft.Except(ex);
            }

            ft.Log("UserName={0}, DomainName={1}, isAllowed={2}",
                userName,
                domainName,
                isAllowed);
            ft.Exit();

            return isAllowed;
        }

        /// <summary>
        /// Evaluates WindowsIdentity user for membership to groups and provides list of those
        /// groups user is a member of (deny-only groups are excluded)
        /// </summary>
        /// <param name="identity">WindowsIdentity</param>
        /// <returns> A list of group SIDs</returns>
        public static IList<SecurityIdentifier> GetGroupSidsForUser(WindowsIdentity identity)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            IList<SecurityIdentifier> groups = new List<SecurityIdentifier>();

            // here "IntPtr Zero" and "0" are used to query the buffer size needed for the token groups

            uint tokenInformationLength;
            // The first call passes no buffer and is expected to fail with
            // ERROR_INSUFFICIENT_BUFFER while reporting the required size; any other error throws.
            if (!Advapi32.GetTokenInformation(
                                identity.Token,
                                Advapi32.TOKEN_INFORMATION_CLASS.TokenGroups, // groups that are associated with the token.
                                IntPtr.Zero,
                                0,
                                out tokenInformationLength))
            {
                int lastWin32Error = Marshal.GetLastWin32Error();
                if (lastWin32Error != Obrotro.Utils.Errors.Win32Errors.ERROR_INSUFFICIENT_BUFFER)
                {
                    ft.Log(FunctionTraceLevel.PROD, "Advapi32.GetTokenInformation failed with last error: {0}", lastWin32Error);
                    throw new Win32Exception(lastWin32Error, "Failed to get user token information size");
                }
            }

            // allocate enough memory in "unmanaged" memory
            IntPtr pTokenInformation = IntPtr.Zero;

            try
            {
                // The buffer size is the one reported by the first call, so the second call should
                // fit.
                pTokenInformation = Marshal.AllocHGlobal((int)tokenInformationLength);

                uint tokenSize;
                // This function gets user token information and stores it in allocated "unmanaged" memory (pTokenInformation)
                if (!Advapi32.GetTokenInformation(
                                    identity.Token,
                                    Advapi32.TOKEN_INFORMATION_CLASS.TokenGroups,
                                    pTokenInformation,
                                    tokenInformationLength,
                                    out tokenSize))
                {
                    int lastWin32Error = Marshal.GetLastWin32Error();
                    ft.Log(FunctionTraceLevel.PROD, "Advapi32.GetTokenInformation failed with last error: {0}", lastWin32Error);
                    throw new Win32Exception(lastWin32Error, "Failed to get user token information");
                }

                // It is important that the native return information (in "unmanaged" space) be deserialized into the "managed" space
                // and that's how you can work with structs, etc.
                int bufferSize            = Marshal.SizeOf(typeof(IntPtr));
                int groupStructUsedCount  = Marshal.ReadInt32(pTokenInformation);
                int offsetToSidAndAttributes;
                int iter;
                // The loop stops at the reported group count or at the end of the buffer,
                // whichever comes first, so a bad count cannot read past the allocation.
                for (iter = bufferSize, offsetToSidAndAttributes = 0; (iter < tokenInformationLength) && (offsetToSidAndAttributes < groupStructUsedCount); offsetToSidAndAttributes++)
                {
                    IntPtr pointerSid           = Marshal.ReadIntPtr(new IntPtr(pTokenInformation.ToInt64() + iter));
                    iter                       += Marshal.SizeOf(typeof(IntPtr));
                    int attributes             = Marshal.ReadInt32(new IntPtr(pTokenInformation.ToInt64() + iter));
                    iter                       += bufferSize;
                    // The SID pointer refers to memory inside pTokenInformation, so the SID must
                    // be read into a managed object here, before the finally block frees the
                    // buffer.
                    SecurityIdentifier sid      = new SecurityIdentifier(pointerSid);
                    // Ignore group memberships with the flag SE_GROUP_USE_FOR_DENY_ONLY
                    if ((attributes & Advapi32.SE_GROUP_USE_FOR_DENY_ONLY) == 0) 
                    {
                        groups.Add(sid);
                    }
                }
            }
            finally
            {
                // free this up at the "unmanged" level irrespective of what happens
                if (IntPtr.Zero != pTokenInformation)
                {
                    // The buffer is freed whether or not the second call or the parsing threw;
                    // resetting the field guards against a second free.
                    Marshal.FreeHGlobal(pTokenInformation);
                    pTokenInformation = IntPtr.Zero;
                }
            }
            ft.Exit();
            return groups;
        }
    }

} // namespace Obrotro.Portica
