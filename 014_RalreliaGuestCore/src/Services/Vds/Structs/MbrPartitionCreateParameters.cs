using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Vds.Enums;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// MBR partition create parameters.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct MbrPartitionCreateParameters
    {
        /// <summary>
        /// Type of the MBR partition.
        /// </summary>
        [FieldOffset(0)]
        public MbrPartitionType Type;

        /// <summary>
        /// Is this volume a boot partition?
        /// </summary>
        [FieldOffset(1)]
        public byte IsBoot;
    }
}
