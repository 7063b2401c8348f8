/*
 * Lists the service's own failure codes and the standard COM status codes as plain integers for
 * return values.
 */
namespace Obrotro.Portica
{
    /// <summary>
    /// Result codes returned by the service.
    /// </summary>
    public static class HResult
    {
        public const int S_OK = 0;
        /// <summary>
        /// The service codes run consecutively from -2147446783 to -2147446770, one per failure.
        /// All are negative, so a result &lt; 0 check treats each one as a failure.
        /// </summary>
        public const int E_INVALID_SESSIONKEY = -2147446783;
        public const int E_INVALID_BROWSER_NAME = -2147446782;
        public const int E_INVALIDARG = -2147446781;
        public const int E_INVALID_CLIENT_DETAILS = -2147446780;
        public const int E_INVALID_TICKET_HASH = -2147446779;
        public const int E_FAILED_USER_TOKEN = -2147446778;
        public const int E_FAIL_TO_START_LISTENING = -2147446777;
        public const int E_NO_USER_TOKEN = -2147446776;
        public const int E_NO_RS_APPS = -2147446775;
        public const int E_NO_USER_SESSIONS = -2147446774;
        public const int E_EXCHANGE_FAILED = -2147446773;
        public const int E_FAIL_TO_RESTART_VDA = -2147446772;
        public const int E_FAIL_TO_RENDEZVOUS = -2147446771;
        public const int E_FAIL_PREPARING_SESSION = -2147446770;
    }

    /// <summary>
    /// Standard COM status codes.
    /// </summary>
    internal enum COM_STATUS : int
    {
        S_OK = 0x00000000,
        S_FALSE = 0x00000001,
        /// <summary>
        /// C# types hex literals above int.MaxValue as uint, so unchecked((int)...) is needed to
        /// store their bit pattern as a negative int member.
        /// </summary>
        E_UNEXPECTED = unchecked((int)0x8000FFFF),
        E_NOTIMPL = unchecked((int)0x80004001),
        E_NOINTERFACE = unchecked((int)0x80004002),
        E_POINTER = unchecked((int)0x80004003),
        E_ABORT = unchecked((int)0x80004004),
        E_FAIL = unchecked((int)0x80004005),
        E_ACCESSDENIED = unchecked((int)0x80070005),
        E_HANDLE = unchecked((int)0x80070006),
        E_OUTOFMEMORY = unchecked((int)0x8007000E),
        E_INVALIDARG = unchecked((int)0x80070057)
    }
}
