/*
 * Lends pooled items of type T as disposable leases, either awaited with cancellation or taken at
 * once through a try call.
 */
using System.Threading;
using System.Threading.Tasks;
using Uni.Core.Base.Interfaces;

namespace Ralrelia.Guest.Core.Services.Interfaces
{
    public interface IResourcePool<T>
    {
        Task<IDisposableValue<T>> LeaseResourceAsync(CancellationToken ct);

        IDisposableValue<T> TryLeaseResource();
    }
}
