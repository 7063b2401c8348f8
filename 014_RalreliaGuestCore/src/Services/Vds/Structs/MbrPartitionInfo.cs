using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Vds.Enums;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// MBR Partition information.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct MbrPartitionInfo
    {
        /// <summary>
        /// MBR partition type.
        /// </summary>
        [FieldOffset(0)]
        public MbrPartitionType Type;

        /// <summary>
        /// Is the partition bootable?
        /// </summary>
        [FieldOffset(1)]
        public byte IsBoot;

        /// <summary>
        /// Is the partition recongised?
        /// </summary>
        [FieldOffset(2)]
        public byte IsRecognized;

        /// <summary>
        /// Number of hidden sectors to use.
        /// </summary>
        [FieldOffset(4)]
        public uint HiddenSectors;
    }
}
