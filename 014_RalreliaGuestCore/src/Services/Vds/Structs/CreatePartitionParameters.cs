/*
 * Describes a partition to create as a tagged union: Style at offset 0 tells whether Mbr or Gpt,
 * which overlap at offset 8, holds the valid data.
 */
using System.Runtime.InteropServices;
using Ralrelia.Guest.Core.Services.Vds.Enums;

namespace Ralrelia.Guest.Core.Services.Vds.Structs
{
    /// <summary>
    /// Create partition parameters.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct CreatePartitionParameters
    {
        [FieldOffset(0)]
        public PartitionStyle Style;

        [FieldOffset(8)]
        public MbrPartitionCreateParameters Mbr;

        [FieldOffset(8)]
        public GptPartitionInfo Gpt;
    }
}
