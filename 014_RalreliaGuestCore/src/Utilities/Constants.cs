namespace Ralrelia.Guest.Core.Utilities
{
    public static class Constants
    {
        /// <summary>
        /// Win32 error codes a Win32Exception carries as its NativeErrorCode.
        /// </summary>
        public static class Win32ExceptionCodes
        {
            public const int ERROR_SHARING_VIOLATION = 32;
            public const int ERROR_LOCK_VIOLATION = 33;
        }
    }
}
