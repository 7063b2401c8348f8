/*
 * Defines the state machine's event identifiers as static readonly FsmEventId values, each pairing
 * an integer with the EventIdsEnum type; event classes such as FsmEventLogon pass one of these to
 * their base constructor. The integers fall in bands: 1 to 3 for remote console connections, 20 to
 * 29 for session changes, 40 to 44 for power, Ctrl+Alt+Del, service stop and shutdown, 50 to 56
 * for registrations, 70 to 77 for display and session switches, 80 to 82 for commands, 90 and 91
 * for ticket and Rcg authentication, and 100 for takeover control.
 */
namespace Obrotro.Portica
{
    /// <summary>
    /// This internal class provides a useful way in the WorkStationManager to use EventIds thoroughly the Enum
    /// In the manager we use FsmEvent2.EventId
    /// With EventIds class, it allows one to use EventIds.RemoteConsoleConnect
    /// In the Enum, it's EventId.RemoteConsoleConnect
    /// </summary>
    internal class EventIds
    {
        /// <summary>
        /// Each value is built once when the class is first used and is never reassigned, so every
        /// reader sees the same object.
        /// </summary>
        static public readonly Base.FsmEventId RemoteConsoleConnect = new Base.FsmEventId(1, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId RemoteConsoleDisconnect = new Base.FsmEventId(2, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId RemoteConsoleCancel = new Base.FsmEventId(3, typeof(EventIdsEnum));

        /// <summary>
        /// Numbers 4 to 19 are unassigned and each later band leaves gaps too, so code must not
        /// assume the ids form a dense range.
        /// </summary>
        static public readonly Base.FsmEventId Logon = new Base.FsmEventId(20, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId Logoff = new Base.FsmEventId(21, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId Lock = new Base.FsmEventId(22, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId Unlock = new Base.FsmEventId(23, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId PreLogon = new Base.FsmEventId(24, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId PreLogoff = new Base.FsmEventId(25, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId ConsoleConnect = new Base.FsmEventId(26, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId ConsoleDisconnect = new Base.FsmEventId(27, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId RemoteConnect = new Base.FsmEventId(28, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId RemoteDisconnect = new Base.FsmEventId(29, typeof(EventIdsEnum));

        static public readonly Base.FsmEventId PowerSuspend = new Base.FsmEventId(40, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId PowerResume = new Base.FsmEventId(41, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId CtrlAltDel = new Base.FsmEventId(42, typeof(EventIdsEnum));

        static public readonly Base.FsmEventId ServiceStop = new Base.FsmEventId(43, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId Shutdown = new Base.FsmEventId(44, typeof(EventIdsEnum));

        /// <summary>
        /// Ids 50 to 56 are all taken but declared out of numeric order (50, 51, 54, 56, 55, then
        /// 52 and 53 further down). Check values, not positions, before picking a new number in
        /// this band.
        /// </summary>
        static public readonly Base.FsmEventId AuthenticatorRegistered = new Base.FsmEventId(50, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId SCardAuthenticatorRegistered = new Base.FsmEventId(51, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId AADAuthenticatorRegistered = new Base.FsmEventId(54, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId RcgSvcRegistered = new Base.FsmEventId(56, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId AppProtectionSvcRegistered = new Base.FsmEventId(55, typeof(EventIdsEnum));

        static public readonly Base.FsmEventId UserAgentRegistered = new Base.FsmEventId(52, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId LogonUIKbLayoutRegistered = new Base.FsmEventId(53, typeof(EventIdsEnum));

        /// <summary>
        /// This band pairs a plain switch with Fus notice and accept steps for two targets. The
        /// remote session target uses 72 to 74; the remote console target uses 71, 75 and 76.
        /// </summary>
        static public readonly Base.FsmEventId SwitchToConsole = new Base.FsmEventId(70, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId SwitchToRemoteConsole = new Base.FsmEventId(71, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId SwitchToRemoteSession = new Base.FsmEventId(72, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId SwitchToRemoteSessionFusNotice = new Base.FsmEventId(73, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId SwitchToRemoteSessionFusAccept = new Base.FsmEventId(74, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId SwitchToRemoteConsoleFusNotice = new Base.FsmEventId(75, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId SwitchToRemoteConsoleFusAccept = new Base.FsmEventId(76, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId SwitchDisplayToLocal = new Base.FsmEventId(77, typeof(EventIdsEnum));

        static public readonly Base.FsmEventId LogoffUserCmd = new Base.FsmEventId(80, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId DisconnectUserCmd = new Base.FsmEventId(81, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId AutoLogonTimeoutCmd = new Base.FsmEventId(82, typeof(EventIdsEnum));

        /// <summary>
        /// Ids 90 and 91 are the only ones in their band, and 100 below is the highest id defined.
        /// </summary>
        static public readonly Base.FsmEventId BrokeredRemoteSessionTicket = new Base.FsmEventId(90, typeof(EventIdsEnum));
        static public readonly Base.FsmEventId RcgAuthentication = new Base.FsmEventId(91, typeof(EventIdsEnum));

        static public readonly Base.FsmEventId RemotePCTakeoverControl = new Base.FsmEventId(100, typeof(EventIdsEnum));
    }
}
