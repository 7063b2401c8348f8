/*
 * Lends out a fixed set of resources to concurrent callers. Each lease is gated by a semaphore
 * whose count equals the number of resources, and a concurrent stack holds the resources not
 * currently leased. Ending a lease pushes the resource back before releasing its permit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Uni.Core.Base;
using Uni.Core.Base.Interfaces;
using Ralrelia.Guest.Core.Services.Interfaces;

namespace Ralrelia.Guest.Core.Services
{
    public sealed class ResourcePool<T> : IResourcePool<T>
    {
        private readonly ReadOnlyCollection<T> _resources;
        private readonly ConcurrentStack<T> _availableResources;
        private readonly SemaphoreSlim _sem;

        public ResourcePool(IEnumerable<T> resources)
        {
            _resources = resources.ToList().AsReadOnly();
            _availableResources = new ConcurrentStack<T>(_resources);
            // The initial and maximum counts both equal the resource count. An empty sequence
            // makes the SemaphoreSlim constructor throw, because its maximum must be positive.
            _sem = new SemaphoreSlim(_resources.Count, _resources.Count);
        }

        public IDisposableValue<T> TryLeaseResource()
        {
            // Wait(0) does not block: when every permit is taken it returns false and the caller
            // gets null.
            return !_sem.Wait(0) ? null : UnlockedLeaseResource();
        }

        public async Task<IDisposableValue<T>> LeaseResourceAsync(CancellationToken ct)
        {
            await _sem.WaitAsync(ct);

            return UnlockedLeaseResource();
        }

        private IDisposableValue<T> UnlockedLeaseResource()
        {
            T resource;

            if (!_availableResources.TryPop(out resource))
                throw new InvalidOperationException("There are no resources available (somehow....)");

            // The resource is pushed back before the permit is released, so a waiter woken by
            // Release always finds something on the stack to pop.
            return ScopedAction.Create(resource, r =>
            {
                _availableResources.Push(r);
                _sem.Release();
            });
        }

        public void Dispose()
        {
            _sem.Dispose();

            // Every resource that implements IDisposable is disposed, including any still out on
            // lease.
            foreach (var resource in _resources)
                (resource as IDisposable)?.Dispose();
        }
    }
}
