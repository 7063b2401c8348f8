/*
 * Immutable pairing of a 64-bit offset and a 32-bit size that describes one block.
 */
namespace Ralrelia.Guest.Core.Components.Interfaces
{
    public struct BlockDescriptor
    {
        public BlockDescriptor(long offset, int size)
        {
            Offset = offset;
            Size = size;
        }

        public long Offset { get; }
        public int Size { get; }
    }
}
