using Ralrelia.Guest.Core.Services.Vds.Enums;
using System.Runtime.InteropServices;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// Union keyed by Style: MbrIsBoot and GptAttributes share offset 8, so only the one matching
    /// Style is meaningful.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct ChangePartitionAttributesParameters
    {
        /// <summary>
        /// Style of partition.
        /// </summary>
        [FieldOffset(0)]
        public PartitionStyle Style;

        /// <summary>
        /// MBR is boot parameter.
        /// </summary>
        [FieldOffset(8)]
        public byte MbrIsBoot; // We pretend this is a ulong

        /// <summary>
        /// GPT partition attribute.
        /// </summary>
        [FieldOffset(8)]
        public GptPartitionAttributes GptAttributes;
    }
}
