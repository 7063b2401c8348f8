using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Vds.Enums;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// Properties for a partition.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct PartitionProperties
    {
        /// <summary>
        /// Partition style.
        /// </summary>
        [FieldOffset(0)]
        public PartitionStyle PartitionStyle;

        /// <summary>
        /// Flags associated with the partition.
        /// </summary>
        [FieldOffset(4)]
        public PartitionFlags ulFlags;

        /// <summary>
        /// The One-based ordinal location of the partition.
        /// </summary>
        [FieldOffset(8)]
        public uint ulPartitionNumber;

        /// <summary>
        /// The partition offset on the disk [in bytes]
        /// </summary>
        [FieldOffset(16)]
        public ulong ullOffset;

        /// <summary>
        /// The partition size.
        /// </summary>
        [FieldOffset(24)]
        public ulong ullSize;

        /// <summary>
        /// MBR partition information.
        /// </summary>
        [FieldOffset(32)]
        public MbrPartitionInfo Mbr;

        /// <summary>
        /// GPT partition information.
        /// </summary>
        [FieldOffset(32)]
        public GptPartitionInfo Gpt;
    }
}
