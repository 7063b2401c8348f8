namespace Ralrelia.Guest.Core.Services
{
    /// <summary>
    /// Win32 error codes that the block device code tells apart.
    /// </summary>
    public static class Win32ErrorCodes
    {
        public const int ErrorSuccess = 0;
        public const int ErrorNotReady = 21;
        public const int ErrorInvalidParameter = 87;
        public const int ErrorMoreData = 234;
    }
}
