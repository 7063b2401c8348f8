/*
 * Clones a source to a destination asynchronously, with both given either as paths or as URIs,
 * taking cancellation and reporting integer progress through IProgress.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ralrelia.Guest.Core.Services.Interfaces
{
    public interface IBlockCopyService
    {
        Task Clone(string sourcePath, string destPath, CancellationToken cancellationToken, IProgress<int> progress);

        Task Clone(Uri sourceUri, Uri destUri, CancellationToken cancellationToken, IProgress<int> progress);
    }
}
