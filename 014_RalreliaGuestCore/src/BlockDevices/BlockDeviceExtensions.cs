/*
 * Translates a block source's used-block numbers into numbers for a different block size.
 * EnumerateUsedBlocksOfSize checks that one size is a whole multiple of the other. It then splits
 * each source block into smaller blocks, maps each into the larger block that contains it, or
 * passes the source's own enumeration through unchanged.
 */
using System;
using System.Collections.Generic;
using Ralrelia.Guest.Core.BlockDevices.Interfaces;

namespace Ralrelia.Guest.Core.BlockDevices
{
    public static class BlockDeviceExtensions
    {
        public static IEnumerable<long> EnumerateUsedBlocksOfSize(this IBlockSource source, uint blockSize)
        {
            // A smaller target splits each source block, so the source size must divide evenly by
            // it (4096 by 512 passes, 4096 by 3000 throws).
            if (blockSize < source.BlockSize)
            {
                if (source.BlockSize % blockSize != 0)
                {
                    throw new ArgumentException(
                        $"The source block size ({source.BlockSize}) must be a multiple of the given '{nameof(blockSize)}' ({blockSize}).",
                        nameof(blockSize));
                }

                return source.DecreaseUsedBlockSize(blockSize);
            }

            if (blockSize > source.BlockSize)
            {
                if (blockSize % source.BlockSize != 0)
                {
                    throw new ArgumentException(
                        $"The given '{nameof(blockSize)}' ({blockSize}) must be a multiple of the source block size ({source.BlockSize}).",
                        nameof(blockSize));
                }

                return source.IncreaseUsedBlockSize(blockSize);
            }

            return source.EnumerateUsedBlocks();
        }

        private static IEnumerable<long> DecreaseUsedBlockSize(this IBlockSource source, uint blockSize)
        {
            var blocksPerSourceBlock = source.BlockSize / blockSize;
            foreach (var sourceBlock in source.EnumerateUsedBlocks())
                for (var subBlock = 0u; subBlock < blocksPerSourceBlock; ++subBlock)
                {
                    // Example: source 4096, target 512 gives 8 per block, so source block 3 yields
                    // 24 through 31.
                    yield return sourceBlock * blocksPerSourceBlock + subBlock;
                }
        }

        private static IEnumerable<long> IncreaseUsedBlockSize(this IBlockSource source, uint blockSize)
        {
            // Starts as a sentinel so the first computed block does not match it and is yielded.
            var lastBlock = long.MaxValue;
            foreach (var sourceBlock in source.EnumerateUsedBlocks())
            {
                // The block's byte offset, divided by the target size.
                var currentBlock = sourceBlock * source.BlockSize / blockSize;
                // Example: source 512, target 4096 maps source blocks 8 to 15 all to 1, and only
                // the first is yielded. Only adjacent repeats are dropped, so each target block
                // appears once only when the source enumerates in ascending order.
                if (currentBlock != lastBlock)
                {
                    yield return currentBlock;
                    lastBlock = currentBlock;
                }
            }
        }
    }
}
