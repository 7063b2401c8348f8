/*
 * Builds a resource pool over a given sequence of items, and can be released through IRelease.
 */
using System.Collections.Generic;
using Uni.Core.Lifecycle;

namespace Ralrelia.Guest.Core.Services.Interfaces
{
    public interface IResourcePoolFactory : IRelease
    {
        IResourcePool<T> Create<T>(IEnumerable<T> resources);
    }
}
