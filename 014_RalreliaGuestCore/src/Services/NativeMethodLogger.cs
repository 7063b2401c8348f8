using System;
using System.ComponentModel;
using System.Reflection;
using log4net;

namespace Ralrelia.Guest.Core.Services
{
    /// <summary>
    /// Logs a failed Win32 call with the system's text for its error code, and builds the
    /// Win32Exception that reports it.
    /// </summary>
    public static class NativeMethodLogger
    {
        public const int ERROR_NO_MORE_FILES = 18;
        public const int ERROR_INSUFFICIENT_BUFFER = 122;
        public const int ERROR_MORE_DATA = 234;

        /// <summary>
        /// The handle value FindFirstVolume returns on failure.
        /// </summary>
        public const long INVALID_FIND_HANDLE = -1;

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        /// <summary>
        /// Logs the error and returns the exception for it, for the caller to throw or keep.
        /// </summary>
        public static Exception LogWin32Error(int error, string format, params object[] args)
        {
            var exception = new Win32Exception(error);
            Log.ErrorFormat("{0}: {1} (error {2})", string.Format(format, args), exception.Message, error);
            return exception;
        }

        public static void LogWin32ErrorAndThrow(int error, string format, params object[] args)
        {
            throw LogWin32Error(error, format, args);
        }
    }
}
