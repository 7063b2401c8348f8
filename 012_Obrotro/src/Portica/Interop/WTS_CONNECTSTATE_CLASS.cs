namespace Obrotro.Portica.Interop
{
    // https://learn.microsoft.com/en-us/windows/win32/api/wtsapi32/ne-wtsapi32-wts_connectstate_class
    enum WTS_CONNECTSTATE_CLASS
    {
        /// <summary>
        /// Values must match the connection states the WTS API returns, in this order.
        /// </summary>
        WTSActive,
        WTSConnected,
        WTSConnectQuery,
        WTSShadow,
        WTSDisconnected,
        WTSIdle,
        WTSListen,
        WTSReset,
        WTSDown,
        WTSInit
    };
}
