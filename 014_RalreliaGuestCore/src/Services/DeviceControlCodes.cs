/*
 * Builds Windows device I/O control codes, using the CTL_CODE bit layout, for disk, volume and
 * file-system requests.
 */
namespace Ralrelia.Guest.Core.Services
{
    /// <summary>
    /// Extracted from winioctl.h
    /// </summary>
    public static class DeviceControlCodes
    {
        /// <summary>
        /// Buffered requests copy data through a system buffer, while METHOD_NEITHER passes the
        /// caller's buffers straight to the driver.
        /// </summary>
        private const uint MethodBuffered = 0;
        private const uint MethodNeither = 3;

        private const uint FileAnyAccess = 0;
        private const uint FileReadAccess = 0x0001;
        private const uint FileWriteAccess = 0x0002;

        /// <summary>
        /// These device-type values fill the upper 16 bits of each code.
        /// </summary>
        private const uint IoctlDiskBase = 0x00000007;
        private const uint IoctlFileSystemBase = 0x00000009;
        private const uint IoctlVolumeBase = 0x00000056;
        private static uint CTL_CODE(uint deviceType, uint function, uint method, uint access)
        {
            // The device type goes in bits 16–31, access in 14–15, function in 2–13 and method in
            // 0–1. For example, GetDiskLengthInfo = (7<<16)|(1<<14)|(0x17<<2)|0 = 0x7405C.
            return ((deviceType) << 16) | ((access) << 14) | ((function) << 2) | (method);
        }

        public static readonly uint AreVolumesReady = 
            CTL_CODE(IoctlDiskBase, 0x0087, MethodBuffered, FileReadAccess);
        public static readonly uint GetDiskDriveLayoutEx = 
            CTL_CODE(IoctlDiskBase, 0x0014, MethodBuffered, FileAnyAccess);
        public static readonly uint GetVolumeDiskExtents =
            CTL_CODE(IoctlVolumeBase, 0x0000, MethodBuffered, FileAnyAccess);

        public static readonly uint SetPersistentVolumeState = CTL_CODE(IoctlFileSystemBase, 142, MethodBuffered, FileAnyAccess); 
        public static readonly uint QueryPersistentVolumeState = CTL_CODE(IoctlFileSystemBase,143,MethodBuffered,FileAnyAccess);
        /// <summary>
        /// This is the one code here that uses METHOD_NEITHER, so the caller's input and output
        /// buffers go directly to the driver.
        /// </summary>
        public static readonly uint GetVolumeBitmap = CTL_CODE(IoctlFileSystemBase, 27, MethodNeither, FileAnyAccess);
        public static readonly uint GetNtfsVolumeData = CTL_CODE(IoctlFileSystemBase, 25, MethodBuffered, FileAnyAccess);
        /// <summary>
        /// This is the one code here that asks for both read and write access.
        /// </summary>
        public static readonly uint OnlineVolume = CTL_CODE(IoctlVolumeBase, 2, MethodBuffered, FileReadAccess | FileWriteAccess);
        public static readonly uint DismountVolume = CTL_CODE(IoctlFileSystemBase, 8, MethodBuffered, FileAnyAccess);
        public static readonly uint LockVolume = CTL_CODE(IoctlFileSystemBase, 6, MethodBuffered, FileAnyAccess);
        public static readonly uint UnlockVolume = CTL_CODE(IoctlFileSystemBase, 7, MethodBuffered, FileAnyAccess);
        public static readonly uint GetDiskLengthInfo = CTL_CODE(IoctlDiskBase, 0x0017, MethodBuffered, FileReadAccess);
    }
}
