using System;
using System.Runtime.InteropServices;
using System.Diagnostics.Eventing;

#region Resource File UI Strings

namespace Obrotro.Portica.EventLog
{
    #region Instrumentation Manifest

    //
    // Instrumentation Manifest
    //
    public static class ObrotroProvider
    {
        //
        // Provider class
        //
        internal static EventProviderVersionTwo m_provider = new EventProviderVersionTwo(new Guid("d90259ce-e290-4352-bf3c-a9d8b40b6048"));

        //
        // Event Descriptors
        //
        private static EventDescriptor ErrorAcrReconnectFailedBadCookie = new EventDescriptor(
            0x1,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x3,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteErrorAcrReconnectFailedBadCookie(string unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorAcrReconnectFailedBadCookie, unicodeString);
        }

        private static EventDescriptor ErrorAcrReconnectSucceeded = new EventDescriptor(
            0x2,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteErrorAcrReconnectSucceeded(string User)
        {
            return m_provider.WriteEvent(ref ErrorAcrReconnectSucceeded, User);
        }

        private static EventDescriptor ErrorEncryptionLevelTooLow = new EventDescriptor(
            0x3,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x3,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteErrorEncryptionLevelTooLow(string unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorEncryptionLevelTooLow, unicodeString);
        }

        private static EventDescriptor ErrorInvalidConfigurationUsed = new EventDescriptor(
            0x4,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x3,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteErrorInvalidConfigurationUsed(string Error)
        {
            return m_provider.WriteEvent(ref ErrorInvalidConfigurationUsed, Error);
        }

        private static EventDescriptor ErrorConfigRequestFailed = new EventDescriptor(
            0x5,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x3,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteErrorConfigRequestFailed(string Item, string Status)
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateErrorConfigRequestFailed(ref ErrorConfigRequestFailed, Item, Status);
        }

        private static EventDescriptor ErrorCouldNotSwitchToRemoteDisplay = new EventDescriptor(
            0x6,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x2,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteErrorCouldNotSwitchToRemoteDisplay(string unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorCouldNotSwitchToRemoteDisplay, unicodeString);
        }

        private static EventDescriptor ErrorIdleTimerExpired = new EventDescriptor(
            0x7,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteErrorIdleTimerExpired(string unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorIdleTimerExpired, unicodeString);
        }

        private static EventDescriptor ErrorCnxnTimerExpired = new EventDescriptor(
            0x8,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteErrorCnxnTimerExpired(string unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorCnxnTimerExpired, unicodeString);
        }

        private static EventDescriptor ErrorFailedXteCfgUpdate = new EventDescriptor(
            0x9,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x3,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteErrorFailedXteCfgUpdate(string File)
        {
            return m_provider.WriteEvent(ref ErrorFailedXteCfgUpdate, File);
        }

        private static EventDescriptor ErrorUnsupportedThinwireVersion = new EventDescriptor(
            0x0000000A,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteErrorUnsupportedThinwireVersion(string unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorUnsupportedThinwireVersion, unicodeString);
        }

        private static EventDescriptor ErrorDisconTimerExpired = new EventDescriptor(
            0x0000000B,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteErrorDisconTimerExpired(string unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorDisconTimerExpired, unicodeString);
        }

        private static EventDescriptor ErrorDefaultConfigFailure = new EventDescriptor(
            0x0000000C,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x2,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteErrorDefaultConfigFailure(string unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorDefaultConfigFailure, unicodeString);
        }

        private static EventDescriptor ErrorUnbrokeredRdpDisconnected = new EventDescriptor(
            0x0000000D,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x2,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteErrorUnbrokeredRdpDisconnected(string unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorUnbrokeredRdpDisconnected, unicodeString);
        }

        private static EventDescriptor ErrorIcaSetSessionResolutionInfo = new EventDescriptor(
            0x0000000E,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x3,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteErrorIcaSetSessionResolutionInfo(string unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorIcaSetSessionResolutionInfo, unicodeString);
        }

        private static EventDescriptor ErrorIcaSetMonitorLayoutInfo = new EventDescriptor(
            0x0000000F,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x3,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteErrorIcaSetMonitorLayoutInfo(string unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorIcaSetMonitorLayoutInfo, unicodeString);
        }

        private static EventDescriptor ErrorIcaSetThinwireSettings = new EventDescriptor(
            0x00000010,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x3,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteErrorIcaSetThinwireSettings(string unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorIcaSetThinwireSettings, unicodeString);
        }

        private static EventDescriptor ErrorIcaSetMaxColorDepth = new EventDescriptor(
            0x00000011,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x3,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteErrorIcaSetMaxColorDepth(string unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorIcaSetMaxColorDepth, unicodeString);
        }

        private static EventDescriptor ErrorIcaStackSendKeepalivePdu = new EventDescriptor(
            0x00000012,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x3,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteErrorIcaStackSendKeepalivePdu(string unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorIcaStackSendKeepalivePdu, unicodeString);
        }

        private static EventDescriptor ErrorMsiPortPolicyContainsDuplicatePorts = new EventDescriptor(
            0x00000013,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x3,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteErrorMsiPortPolicyContainsDuplicatePorts(string unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorMsiPortPolicyContainsDuplicatePorts, unicodeString);
        }

        private static EventDescriptor ErrorServiceFailedToStart = new EventDescriptor(
            0x00000014,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x2,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteErrorServiceFailedToStart(string Reason)
        {
            return m_provider.WriteEvent(ref ErrorServiceFailedToStart, Reason);
        }

        private static EventDescriptor ErrorBrokeragentFailedToValidateConnection = new EventDescriptor(
            0x00000015,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x2,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteErrorBrokeragentFailedToValidateConnection(string Reason)
        {
            return m_provider.WriteEvent(ref ErrorBrokeragentFailedToValidateConnection, Reason);
        }

        private static EventDescriptor EventServiceStarted = new EventDescriptor(
            0x00000016,    // EventID
            0x0,    // Version
            0x11,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x2000000000000000    // Keyword
        );

        public static bool EventWriteEventServiceStarted(string unicodeString)
        {
            return m_provider.WriteEvent(ref EventServiceStarted, unicodeString);
        }

        private static EventDescriptor EventServiceStopped = new EventDescriptor(
            0x00000017,    // EventID
            0x0,    // Version
            0x11,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x2000000000000000    // Keyword
        );

        public static bool EventWriteEventServiceStopped(string unicodeString)
        {
            return m_provider.WriteEvent(ref EventServiceStopped, unicodeString);
        }

        private static EventDescriptor EventDisplaySwitchedToLocal = new EventDescriptor(
            0x00000018,    // EventID
            0x0,    // Version
            0x11,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x2000000000000000    // Keyword
        );

        public static bool EventWriteEventDisplaySwitchedToLocal(string unicodeString)
        {
            return m_provider.WriteEvent(ref EventDisplaySwitchedToLocal, unicodeString);
        }

        private static EventDescriptor EventIcaSessionConnected = new EventDescriptor(
            0x00000019,    // EventID
            0x0,    // Version
            0x11,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x2000000000000000    // Keyword
        );

        public static bool EventWriteEventIcaSessionConnected(UInt32 Session)
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventIcaSessionConnected(ref EventIcaSessionConnected, Session);
        }

        private static EventDescriptor EventIcaSessionDisconnected = new EventDescriptor(
            0x0000001A,    // EventID
            0x0,    // Version
            0x11,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x2000000000000000    // Keyword
        );

        public static bool EventWriteEventIcaSessionDisconnected(UInt32 Session)
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventIcaSessionDisconnected(ref EventIcaSessionDisconnected, Session);
        }

        private static EventDescriptor EventIcaConnectionBroken = new EventDescriptor(
            0x0000001B,    // EventID
            0x0,    // Version
            0x11,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x2000000000000000    // Keyword
        );

        public static bool EventWriteEventIcaConnectionBroken(string unicodeString)
        {
            return m_provider.WriteEvent(ref EventIcaConnectionBroken, unicodeString);
        }

        private static EventDescriptor EventDisplaySwitchedToRemote = new EventDescriptor(
            0x0000001C,    // EventID
            0x0,    // Version
            0x11,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x2000000000000000    // Keyword
        );

        public static bool EventWriteEventDisplaySwitchedToRemote(UInt32 Session)
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventDisplaySwitchedToRemote(ref EventDisplaySwitchedToRemote, Session);
        }

        private static EventDescriptor EventSessionCreated = new EventDescriptor(
            0x0000001D,    // EventID
            0x0,    // Version
            0x11,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x2000000000000000    // Keyword
        );

        public static bool EventWriteEventSessionCreated(UInt32 Session, UInt32 Type)
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventSessionCreated(ref EventSessionCreated, Session, Type);
        }

        private static EventDescriptor EventSessionDestroyed = new EventDescriptor(
            0x0000001E,    // EventID
            0x0,    // Version
            0x11,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x2000000000000000    // Keyword
        );

        public static bool EventWriteEventSessionDestroyed(UInt32 Session)
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventSessionDestroyed(ref EventSessionDestroyed, Session);
        }

        private static EventDescriptor EventStartListening = new EventDescriptor(
            0x0000001F,    // EventID
            0x0,    // Version
            0x11,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x2000000000000000    // Keyword
        );

        public static bool EventWriteEventStartListening(string unicodeString)
        {
            return m_provider.WriteEvent(ref EventStartListening, unicodeString);
        }

        private static EventDescriptor EventStopListening = new EventDescriptor(
            0x00000020,    // EventID
            0x0,    // Version
            0x11,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x2000000000000000    // Keyword
        );

        public static bool EventWriteEventStopListening(string unicodeString)
        {
            return m_provider.WriteEvent(ref EventStopListening, unicodeString);
        }

        private static EventDescriptor ErrorBrokeredUserNotLoggedOnUser = new EventDescriptor(
            0x00000021,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x2,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteErrorBrokeredUserNotLoggedOnUser(string BrokeredUserSid, string LoggedOnUserSid)
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateErrorBrokeredUserNotLoggedOnUser(ref ErrorBrokeredUserNotLoggedOnUser, BrokeredUserSid, LoggedOnUserSid);
        }

        private static EventDescriptor ErrorEnforceAutoLogon = new EventDescriptor(
            0x00000022,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x2,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteErrorEnforceAutoLogon(string unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorEnforceAutoLogon, unicodeString);
        }

        private static EventDescriptor ErrorNoLicenseAvailable = new EventDescriptor(
            0x00000023,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x2,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteErrorNoLicenseAvailable(string unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorNoLicenseAvailable, unicodeString);
        }

        private static EventDescriptor EventDebugInfo = new EventDescriptor(
            0x00000024,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteEventDebugInfo(string Info)
        {
            return m_provider.WriteEvent(ref EventDebugInfo, Info);
        }

        private static EventDescriptor EventStartListeningRequestWhileProcessingIncomingConnection = new EventDescriptor(
            0x00000025,    // EventID
            0x0,    // Version
            0x11,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x2000000000000000    // Keyword
        );

        public static bool EventWriteEventStartListeningRequestWhileProcessingIncomingConnection(string unicodeString)
        {
            return m_provider.WriteEvent(ref EventStartListeningRequestWhileProcessingIncomingConnection, unicodeString);
        }

        private static EventDescriptor EventSessionReliabilitySuspend = new EventDescriptor(
            0x00000026,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x3,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteEventSessionReliabilitySuspend(string unicodeString, UInt32 Session)
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventSessionReliabilitySuspend(ref EventSessionReliabilitySuspend, unicodeString, Session);
        }

        private static EventDescriptor EventSessionReliabilityResume = new EventDescriptor(
            0x00000027,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteEventSessionReliabilityResume(string unicodeString, UInt32 Session)
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventSessionReliabilityResume(ref EventSessionReliabilityResume, unicodeString, Session);
        }

        private static EventDescriptor EventBrokenConnection = new EventDescriptor(
            0x00000028,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x3,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteEventBrokenConnection(string unicodeString, UInt32 Session)
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventBrokenConnection(ref EventBrokenConnection, unicodeString, Session);
        }

        private static EventDescriptor ErrorIdleTimerWarning = new EventDescriptor(
            0x00000029,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteErrorIdleTimerWarning(string unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorIdleTimerWarning, unicodeString);
        }

        private static EventDescriptor ErrorConnectionTimerWarning = new EventDescriptor(
            0x0000002A,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteErrorConnectionTimerWarning(string unicodeString)
        {
            return m_provider.WriteEvent(ref ErrorConnectionTimerWarning, unicodeString);
        }

        private static EventDescriptor EventCtrlAltDelSasDisabled = new EventDescriptor(
            0x0000002B,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteEventCtrlAltDelSasDisabled(string unicodeString)
        {
            return m_provider.WriteEvent(ref EventCtrlAltDelSasDisabled, unicodeString);
        }

        private static EventDescriptor EventCtrlAltDelSasEnabledRemoteUser = new EventDescriptor(
            0x0000002C,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteEventCtrlAltDelSasEnabledRemoteUser(string unicodeString)
        {
            return m_provider.WriteEvent(ref EventCtrlAltDelSasEnabledRemoteUser, unicodeString);
        }

        private static EventDescriptor EventCtrlAltDelSasEnabledLocalUser = new EventDescriptor(
            0x0000002D,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteEventCtrlAltDelSasEnabledLocalUser(string unicodeString)
        {
            return m_provider.WriteEvent(ref EventCtrlAltDelSasEnabledLocalUser, unicodeString);
        }

        private static EventDescriptor EventLocalUserTakeoverPCSasDisabled = new EventDescriptor(
            0x0000002E,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteEventLocalUserTakeoverPCSasDisabled(string RemoteUserName)
        {
            return m_provider.WriteEvent(ref EventLocalUserTakeoverPCSasDisabled, RemoteUserName);
        }

        private static EventDescriptor EventLocalUserTakeoverPCSasAllowed = new EventDescriptor(
            0x0000002F,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteEventLocalUserTakeoverPCSasAllowed(string RemoteUserName)
        {
            return m_provider.WriteEvent(ref EventLocalUserTakeoverPCSasAllowed, RemoteUserName);
        }

        private static EventDescriptor EventLocalUserTakeoverPCSasTimedout = new EventDescriptor(
            0x00000030,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteEventLocalUserTakeoverPCSasTimedout(string RemoteUserName, UInt32 SasTimeoutValue)
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventLocalUserTakeoverPCSasTimedout(ref EventLocalUserTakeoverPCSasTimedout, RemoteUserName, SasTimeoutValue);
        }

        private static EventDescriptor EventLocalUserForcedTakeoverPC = new EventDescriptor(
            0x00000031,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x4,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteEventLocalUserForcedTakeoverPC(string RemoteUserName)
        {
            return m_provider.WriteEvent(ref EventLocalUserForcedTakeoverPC, RemoteUserName);
        }

        private static EventDescriptor EventDisconnectOnPolicyError = new EventDescriptor(
            0x00000032,    // EventID
            0x0,    // Version
            0x10,    // Channel
            0x2,    // Level
            0x0,    // Opcode
            0x0,    // Task
            (long)0x4000000000000000    // Keyword
        );

        public static bool EventWriteEventDisconnectOnPolicyError(int PolicyErrorValue)
        {
            if (!m_provider.IsEnabled()) return true;
            return m_provider.TemplateEventDisconnectOnPolicyError(ref EventDisconnectOnPolicyError, PolicyErrorValue);
        }
    }

    #endregion

    #region Helper classes/methods
    internal partial class EventProviderVersionTwo : EventProvider
    {
    }
    #endregion

}
#endregion
