namespace Obrotro.Ica
{
    /// <summary>
    /// The session state recorded in the session parameters (SessionParametersAccessors
    /// SessionState), numbered as the Windows terminal server connect states. The service names
    /// a state in several ways; each name is one of these states.
    /// </summary>
    public enum Session_State
    {
        /// <summary>A user is logged on to the session.</summary>
        Active = 0,
        ActiveWindowStationConnected = Active,
        ICA = Active,

        /// <summary>A client is connected to the session.</summary>
        Connected = 1,
        Session_State_Connected = Connected,
        eSessionState_Connected = Connected,

        /// <summary>A connection is being set up.</summary>
        Connecting = 2,

        /// <summary>The session runs with no client connected.</summary>
        Disconnected = 4,
        Session_State_Disconnected = Disconnected,
        eSessionState_Disconnected = Disconnected,

        /// <summary>The session is being logged off.</summary>
        eSessionState_Destroyed = 7,

        /// <summary>The connection failed.</summary>
        Session_State_Failure = 8,

        /// <summary>The session is being initialized.</summary>
        INIT = 9,
    }
}
