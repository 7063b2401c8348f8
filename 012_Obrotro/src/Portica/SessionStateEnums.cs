/*
 * Numbers the session events, the session states and the console contest modes. Values are grouped
 * in bands; for example, events 20 to 27 cover logon and console changes and states 40 to 44 cover
 * remote sessions. The numbers are not contiguous, so they cannot serve as array indexes.
 */
namespace Obrotro.Portica
{
    /// <summary>
    /// Session events.
    /// </summary>
    internal enum EventIdsEnum
    {
        /// <summary>
        /// No event member is 0, so default(EventIdsEnum) names no event.
        /// </summary>
        RemoteConsoleConnect = 1,
        RemoteConsoleDisconnect = 2,
        RemoteConsoleCancel = 3,
        Logon = 20,
        Logoff = 21,
        Lock = 22,
        Unlock = 23,
        PreLogon = 24,
        PreLogoff = 25,
        ConsoleConnect = 26,
        ConsoleDisconnect = 27,
        RemoteConnect = 28,
        RemoteDisconnect = 29,
        PowerSuspend = 40,
        PowerResume = 41,
        CtrlAltDel = 42,
        ServiceStop = 43,
        Shutdown = 44,
        AuthenticatorRegistered = 50,
        SCardAuthenticatorRegistered = 51,
        UserAgentRegistered = 52,
        LogonUIKbLayoutRegistered = 53,
        AADAuthenticatorRegistered = 54,
        AppProtectionSvcRegistered = 55,
        RcgSvcRegistered = 56,
        SwitchToConsole = 70,
        SwitchToRemoteConsole = 71,
        SwitchToRemoteSession = 72,
        SwitchToRemoteSessionFusNotice = 73,
        SwitchToRemoteSessionFusAccept = 74,
        SwitchToRemoteConsoleFusNotice = 75,
        SwitchToRemoteConsoleFusAccept = 76,
        SwitchDisplayToLocal = 77,
        LogoffUserCmd = 80,
        DisconnectUserCmd = 81,
        AutoLogonTimeoutCmd = 82,
        BrokeredRemoteSessionTicket = 90,
        RcgAuthentication = 91,
        RemotePCTakeoverControl = 100,
        SessionManagerTransportRelaunchDone = 110,
        SessionManagerTransportPostRelaunchFailed = 111,
        SessionManagerTransportTimeWaitUpdate = 112
    }

    /// <summary>
    /// Session states.
    /// </summary>
    internal enum StateIdsEnum
    {
        /// <summary>
        /// States come in bands: 11 to 16 for the console, 21 to 28 for the remote console and 40
        /// to 44 for remote sessions, with Initial and Final apart at 1 and 2.
        /// </summary>
        Initial = 1,
        Final = 2,
        ConsoleLoggedOut = 11,
        ConsoleLoggedOn = 12,
        ConsoleLocked = 13,
        ConsoleLockPending = 14,
        ConsoleDisconnected = 15,
        ConsoleLoggingOff = 16,
        RemoteConsoleLoggedOut = 21,
        RemoteConsoleLoggedOn = 22,
        RemoteConsoleLocked = 23,
        RemoteConsoleReconnectLocked = 24,
        RemoteConsoleDisconnectedLoggedOut = 25,
        RemoteConsoleDisconnectedLockPending = 26,
        RemoteConsoleDisconnectedLocked = 27,
        RemoteConsoleLoggingOff = 28,
        RemoteSessionLoggedOut = 40,
        RemoteSessionLoggedOn = 41,
        RemoteSessionLocked = 42,
        RemoteSessionDisconnected = 43,
        RemoteSessionLoggingOff = 44
    }

    /// <summary>
    /// Which user wins when local and remote users compete for the console.
    /// </summary>
    internal enum RpcaModes
    {
        /// <summary>
        /// With no zero member, an unset RpcaModes field holds 0, which is neither RemoteUserWins
        /// nor LocalUserWins.
        /// </summary>
        RemoteUserWins = 1,
        LocalUserWins = 2
    }
}
