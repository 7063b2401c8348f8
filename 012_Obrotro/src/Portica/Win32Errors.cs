namespace Obrotro.Utils.Errors
{
    /// <summary>
    /// Win32 error codes compared against Marshal.GetLastWin32Error().
    /// </summary>
    internal static class Win32Errors
    {
        public const int ERROR_INSUFFICIENT_BUFFER = 122;
    }
}
