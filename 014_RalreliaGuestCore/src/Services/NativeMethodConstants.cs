using System;

namespace Ralrelia.Guest.Core.Services
{
    /// <summary>
    /// Win32 values that the callers of INativeMethods compare with or pass in.
    /// </summary>
    public static class NativeMethodConstants
    {
        public const int ERROR_SUCCESS = 0;
        public const int ERROR_INSUFFICIENT_BUFFER = 122;
        public const int ERROR_SERVICE_ALREADY_RUNNING = 1056;
        public const int ERROR_SERVICE_EXISTS = 1073;

        /// <summary>
        /// Passed to ChangeServiceConfig for a setting that is to stay as it is.
        /// </summary>
        public const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;

        /// <summary>
        /// VIRTUAL_STORAGE_TYPE_VENDOR_MICROSOFT, the vendor of VHD, VHDX and ISO disks.
        /// </summary>
        public static readonly Guid VenderMicrosoft = new Guid("ec984aec-a0f9-47e9-901f-71415a66345b");
    }
}
