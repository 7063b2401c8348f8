/*
 * Asynchronous, one-step-at-a-time source of block descriptors, given a page buffer on each call.
 */
using System.Threading.Tasks;
using Ralrelia.Guest.Core.Utilities;

namespace Ralrelia.Guest.Core.Components.Interfaces
{
    public interface IBlockEnumerator
    {
        Task<BlockDescriptor> GetNext(PageBuffer buffer);
    }
}
