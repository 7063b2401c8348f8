/*
 * Reads a physical disk's partition layout and counts the partitions treated as visible.
 * GetDiskPartitionInfo opens the drive read-only through the injected native-method wrapper and
 * asks for the extended drive layout. It reads into a byte buffer that doubles until it is big
 * enough, then hands the pinned buffer to a pointer overload of the same name. The explicit-layout
 * structs mirror the native records in that buffer, and GetNumberOfVisiblePartitions filters the
 * resulting partitions with IsVisible.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using log4net;
using Ralrelia.Guest.Core.Services.Interfaces;

namespace Ralrelia.Guest.Core.Services
{
    public partial class PartitionService : IPartitionService
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public const int InitialLayoutBufferSize = 1024;
        /// <summary>
        /// IsVisible compares Gpt.Type against this GUID, so a GPT partition of any other type is
        /// never counted.
        /// </summary>
        public static readonly Guid BasicDataPartition = new Guid("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7");

        #region ABI Struct Definitions

        #pragma warning disable 169 // Suppress warning about unused padding struct fields

        public enum PartitionStyle
        {
            Mbr,
            Gpt,
            Raw
        }

        public enum ParitionType : byte
        {
            Unused = 0x00,
            Fat12 = 0x01,
            Extended = 0x05,
            Fat16 = 0x04,
            Fat32 = 0x0b,
            Ifs = 0x07,
            Ldm = 0x42,
            Ntft = 0x80,
            ValidNtft = 0xc0
        }

        [Flags]
        public enum GptAttributes : ulong
        {
            PlatformRequired = 0x0000000000000001,
            NotDriveLetter = 0x8000000000000000,
            Hidden = 0x4000000000000000,
            ShadowCopy = 0x2000000000000000,
            ReadOnly = 0x1000000000000000
        }

        /// <summary>
        /// The explicit offsets mirror the native partition record. Style takes the first four
        /// bytes and the 64-bit fields start at the aligned offset 8. Mbr and Gpt overlay the same
        /// bytes from offset 32, so only the member that matches Style holds meaningful data.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct PartitionInformationEx
        {
            [FieldOffset(0)] public PartitionStyle Style;
            [FieldOffset(8)] public long StartingOffset;
            [FieldOffset(16)] public long PartitionLength;
            [FieldOffset(24)] public uint PartitionNumber;
            [FieldOffset(28), MarshalAs(UnmanagedType.I1)] public bool RewritePartition;
            [FieldOffset(32)] public PartitionInformationMbr Mbr;
            [FieldOffset(32)] public PartitionInformationGpt Gpt;

            /// <summary>
            /// An MBR partition counts when the system recognized it. A GPT partition counts only
            /// when its type is BasicDataPartition and the Hidden attribute is clear. A hidden
            /// basic-data partition or a Raw-style entry is never visible.
            /// </summary>
            public bool IsVisible =>
                (Style == PartitionStyle.Mbr && Mbr.Recognized) ||
                (Style == PartitionStyle.Gpt && Gpt.Type == BasicDataPartition &&
                 !Gpt.Attributes.HasFlag(GptAttributes.Hidden));
        }

        [StructLayout(LayoutKind.Sequential)]
        public unsafe struct PartitionInformationGpt
        {
            public Guid Type;
            public Guid Id;
            public GptAttributes Attributes;
            /// <summary>
            /// The name is held inline as 36 UTF-16 characters, so the struct's size matches the
            /// native record rather than holding a string reference.
            /// </summary>
            public fixed char Name[36];
        }

        public struct PartitionInformationMbr
        {
            public ParitionType Type;
            [MarshalAs(UnmanagedType.I1)] public bool BootIndicator;
            [MarshalAs(UnmanagedType.I1)] public bool Recognized;
            public uint HiddenSectors;
        }

        [StructLayout(LayoutKind.Explicit)]
        public struct DriveLayoutInformationEx
        {
            [FieldOffset(0)] public PartitionStyle Style;
            [FieldOffset(4)] public uint PartitionCount;
            [FieldOffset(8)] public DriveLayoutInformationMbr Mbr;
            [FieldOffset(8)] public DriveLayoutInformationGpt Gpt;
        }

        public struct DriveLayoutInformationGpt
        {
            public Guid DiskId;
            public long StartingUsableOffset;
            public long UsableLength;
            public uint MaxPartitionCount;
        }

        public struct DriveLayoutInformationMbr
        {
            public uint Signature;
        }

        public struct DiskGrowPartition
        {
            public uint PartitionNumber;
            public long BytesToGrow;
        }

        #pragma warning restore 169

        #endregion

        private readonly INativeMethods _nativeMethods;

        public PartitionService(INativeMethods nativeMethods)
        {
            _nativeMethods = nativeMethods;
        }

        public int GetNumberOfVisiblePartitions(string physicalDrivePath)
        {
            // Win61VolumeService uses this count as the number of volumes to wait for, and each
            // call rereads the layout from the drive.
            return GetDiskPartitionInfo(physicalDrivePath)
                .Partitions
                .Count(x => x.IsVisible);
        }

        public DiskPartitionInfo GetDiskPartitionInfo(string physicalDrivePath)
        {
            Log.InfoFormat("Getting partition info for drivePath '{0}'", physicalDrivePath);

            using (var driveHandle = _nativeMethods.CreateFile(physicalDrivePath, FileAccess.Read, FileShare.ReadWrite,
                IntPtr.Zero, FileMode.Open, FileAttributes.Normal, IntPtr.Zero))
            {
                if (driveHandle.IsInvalid)
                {
                    NativeMethodLogger.LogWin32ErrorAndThrow(_nativeMethods.GetLastWin32Error(),
                        "Failed to open handle to drive '{0}'", physicalDrivePath);
                }

                int err;
                byte[] buf = null;
                do
                {
                    // The first pass allocates InitialLayoutBufferSize bytes, and each later pass
                    // doubles the previous size (1024, 2048, 4096 and so on) for as long as the
                    // call reports the buffer is too small.
                    buf = new byte[(buf != null) ? (buf.Length * 2) : InitialLayoutBufferSize];

                    unsafe
                    {
                        // Pinning keeps the garbage collector from moving buf while the native
                        // call writes into it. Returning from inside the fixed block keeps it
                        // pinned while the pointer overload reads it.
                        fixed (void* addr = buf)
                        {
                            uint bytesReturned;
                            err = _nativeMethods.DeviceIoControl(
                                driveHandle,
                                DeviceControlCodes.GetDiskDriveLayoutEx,
                                IntPtr.Zero,
                                0,
                                new IntPtr(addr),
                                (uint) buf.Length,
                                out bytesReturned,
                                IntPtr.Zero);

                            // Zero from the wrapper means success, so the layout is parsed at once
                            // and the loop does not repeat.
                            if (err == 0)
                                return GetDiskPartitionInfo((DriveLayoutInformationEx*) addr);
                        }
                    }
                } while (err == NativeMethodLogger.ERROR_INSUFFICIENT_BUFFER);
                // This is reached for any error other than an insufficient buffer, and the logged
                // exception is thrown with the drive path for context.
                throw NativeMethodLogger.LogWin32Error(err, "Error obtaining drive layout info for {0}",
                    physicalDrivePath);
            }
        }
    }
}
